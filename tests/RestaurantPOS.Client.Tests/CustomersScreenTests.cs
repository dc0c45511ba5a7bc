using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using RestaurantPOS.Client.ViewModels;
using Xunit;

namespace RestaurantPOS.Client.Tests;

/// <summary>
/// The Clientes screen's save. Its command cannot run here: the method shows a MessageBox, so the
/// runtime cannot compile it without WPF. The test reads the compiled method instead.
/// </summary>
public class CustomersScreenTests
{
    [Fact]
    public void A_refused_blank_name_is_undone_on_the_tracked_customer_before_the_list_is_loaded_again()
    {
        var method = typeof(CustomersViewModel).GetMethod("SaveCustomerAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var moveNext = method.GetCustomAttribute<AsyncStateMachineAttribute>()!.StateMachineType.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var il = moveNext.GetMethodBody()!.GetILAsByteArray()!;
        var calls = new List<MethodBase>();
        foreach (var (op, operand) in CompiledIl.Instructions(il).Where(x => x.Op == OpCodes.Call || x.Op == OpCodes.Callvirt))
        {
            try { calls.Add(moveNext.Module.ResolveMethod(BitConverter.ToInt32(il, operand))!); }
            catch (FileNotFoundException) { } // a WPF method, which cannot be loaded here
        }

        var reload = calls.FindIndex(m => m.Name == nameof(EntityEntry.ReloadAsync) && m.DeclaringType == typeof(EntityEntry));
        var load = calls.FindIndex(m => m.Name == nameof(CustomersViewModel.LoadAsync));
        var store = calls.FindIndex(m => m.Name == "SaveChangesAsync");
        Assert.True(reload >= 0 && reload < load && load < store, string.Join(", ", calls.Select(m => m.Name)));
    }
}
