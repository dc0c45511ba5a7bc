using System.Reflection;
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
        for (var i = 0; i + 4 < il.Length; i++)
        {
            if (il[i] is not (0x28 or 0x6F)) continue; // call, callvirt
            try { calls.Add(moveNext.Module.ResolveMethod(BitConverter.ToInt32(il, i + 1))!); i += 4; }
            catch (Exception) { } // not a method token, or a WPF method that cannot be loaded here
        }

        var reload = calls.FindIndex(m => m.Name == nameof(EntityEntry.ReloadAsync) && m.DeclaringType == typeof(EntityEntry));
        var load = calls.FindIndex(m => m.Name == nameof(CustomersViewModel.LoadAsync));
        var store = calls.FindIndex(m => m.Name == "SaveChangesAsync");
        Assert.True(reload >= 0 && reload < load && load < store, string.Join(", ", calls.Select(m => m.Name)));
    }
}
