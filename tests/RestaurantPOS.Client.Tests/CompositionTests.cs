/*
 * Checks, without running WPF, that the client's registrations can build everything its start-up
 * and navigation resolve. GenericCalls walks a method's IL for calls whose token points at a
 * MethodSpec, and decodes each one's owner, name, type arguments and parameter count through
 * TypeNames. The test uses it twice. On AddRestaurantPosClientServices it fills a
 * service-to-implementation map. On every method of App, MainViewModel and NavigationViewFactory
 * it collects the GetService and GetRequiredService type arguments. Check then walks each
 * requested type's constructor parameters against that map, collecting failures for one final
 * assertion.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using RestaurantPOS.Client.Composition;
using RestaurantPOS.Client.Features.Navigation;
using RestaurantPOS.Client.ViewModels;
using Xunit;

namespace RestaurantPOS.Client.Tests;

/// <summary>
/// AddRestaurantPosClientServices names MainWindow and LoginWindow, and several view models start
/// a DispatcherTimer, so here, without WPF, the method cannot even be JIT-compiled. The check runs
/// on the compiled program instead: its registrations are read from the method's IL in a
/// MetadataLoadContext, and every service that App, MainViewModel and NavigationViewFactory resolve
/// must be registered with a public constructor whose parameters the container can supply, down
/// the whole chain, as the container's ValidateOnBuild would demand.
/// </summary>
public class CompositionTests
{
    /// <summary>
    /// Two IL scans feed one recursive walk, and the only failing assertion comes after every
    /// requested service has been walked.
    /// </summary>
    [Fact]
    public void TheCompositionAppBuildsResolvesEveryServiceTheStartAndTheNavigationAskFor()
    {
        // The .NET and ASP.NET Core shared frameworks and the test's output; WPF is not among them.
        var paths = Directory.GetFiles(RuntimeEnvironment.GetRuntimeDirectory(), "*.dll")
            .Concat(Directory.GetFiles(Path.GetDirectoryName(typeof(Microsoft.Extensions.DependencyInjection.ServiceCollection).Assembly.Location)!, "*.dll"))
            .Concat(Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            .GroupBy(Path.GetFileName).Select(g => g.First());
        // Every Type and MethodBase taken from this context is valid only while the context is
        // undisposed, which is why it lives for the whole test.
        using var context = new MetadataLoadContext(new PathAssemblyResolver(paths));
        // The mirror and the PEReader below both read this one file on disk.
        var clientPath = typeof(ServiceCollectionExtensions).Assembly.Location;
        var client = context.LoadFromAssemblyPath(clientPath);
        // Opening the same file as a PE image means tokens read from mirrored IL index into this
        // reader's metadata tables.
        using var peReader = new PEReader(File.OpenRead(clientPath));
        var metadata = peReader.GetMetadataReader();
        // Looks a type up by its full name in the mirrored client; an unknown name throws instead
        // of returning null.
        Type Mirror(string name) => client.GetType(name, throwOnError: true)!;
        // Implementations live in the Client and in Infrastructure.
        var implementationAssemblies = new[] { client, context.LoadFromAssemblyPath(typeof(RestaurantPOS.Infrastructure.Data.RestaurantDbContext).Assembly.Location) };

        // Service name -> implementation name; null where a factory (or AddDbContext) builds it.
        var registered = new Dictionary<string, string?>();
        // The method is taken from the mirror, so its body is read as bytes from the file and
        // never JIT-compiled.
        var compose = Mirror(typeof(ServiceCollectionExtensions).FullName!).GetMethod(nameof(ServiceCollectionExtensions.AddRestaurantPosClientServices))!;
        foreach (var call in GenericCalls(compose, metadata))
        {
            // AddDbContext marks its context as registered, with nothing to inspect. For
            // AddSingleton, AddTransient and AddScoped, a required parameter count of 1 means only
            // the service collection is passed, so the last type argument is what the container
            // constructs: TImplementation for <TService, TImplementation>(), TService itself for
            // <TService>(). Overloads with a factory or instance have a second parameter and map
            // to null. A repeated service keeps its last registration.
            if (call.Name == "AddDbContext")
                registered[call.TypeArguments[0]] = null;
            else if (call.Name is "AddSingleton" or "AddTransient" or "AddScoped")
                registered[call.TypeArguments[0]] = call.ParameterCount == 1 ? call.TypeArguments[^1] : null;
        }

        // App and the windows derive from WPF types, so they are named, never loaded here.
        var requested = new[] { "RestaurantPOS.Client.App", typeof(MainViewModel).FullName!, typeof(NavigationViewFactory).FullName! }
            .SelectMany(name => AllMethods(Mirror(name)))
            .SelectMany(method => GenericCalls(method, metadata))
            .Where(call => call.Name is "GetRequiredService" or "GetService"
                && call.Owner == "Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions")
            .Select(call => call.TypeArguments[0])
            .Distinct()
            .ToList();
        // Without these two known requests, a scan that found nothing would leave an empty list
        // and pass vacuously.
        Assert.Contains(typeof(SalesTablesViewModel).FullName, requested);
        Assert.Contains("RestaurantPOS.Client.Views.MainWindow", requested);

        var failures = new List<string>();
        // The container supplies these two itself, so they start as checked. The set also stops a
        // type from being walked twice, which keeps shared or cyclic dependencies from recursing
        // forever.
        var checkedNames = new HashSet<string> { "System.IServiceProvider", "Microsoft.Extensions.DependencyInjection.IServiceScopeFactory" };
        void Check(string name, string askedBy)
        {
            // A type already walked is skipped, so only its first asker is ever named in a
            // failure.
            if (!checkedNames.Add(name))
                return;
            if (!registered.TryGetValue(name, out var implementationName))
            {
                failures.Add($"{name} (asked by {askedBy}) is not registered");
                return;
            }
            // Factory and AddDbContext registrations count as satisfied; their dependencies are
            // not walked.
            if (implementationName is null)
                return;
            // The implementation must be found in exactly one of the two assemblies; Single throws
            // if it is in neither or in both.
            var implementation = implementationAssemblies.Select(assembly => assembly.GetType(implementationName)).Single(type => type is not null)!;
            // Only public constructors are considered, longest first. The first one whose every
            // parameter has a default, is registered or is a built-in is chosen. For a type with
            // constructors (A) and (A, B), where only A is registered, the one-parameter
            // constructor wins.
            var constructor = implementation.GetConstructors()
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault(c => c.GetParameters().All(p => p.HasDefaultValue || registered.ContainsKey(p.ParameterType.FullName!)
                    || checkedNames.Contains(p.ParameterType.FullName!)));
            // With no satisfiable public constructor, the implementation is reported and its
            // parameters are not walked.
            if (constructor is null)
            {
                failures.Add($"{implementation.FullName} has no constructor the container can supply");
                return;
            }
            // Parameters with defaults are not walked; each other parameter is checked as asked by
            // this implementation's short name.
            foreach (var parameter in constructor.GetParameters().Where(p => !p.HasDefaultValue))
                Check(parameter.ParameterType.FullName!, implementation.Name);
        }

        foreach (var name in requested)
            Check(name, "the start or the navigation");
        // Every request is walked before this assertion, so a single run lists all failures.
        Assert.Empty(failures);
    }

    /// <summary>
    /// Nested types are included, so calls inside lambdas and async methods, whose bodies can sit
    /// in nested types, are found too.
    /// </summary>
    private static IEnumerable<MethodBase> AllMethods(Type type) =>
        type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
            .Cast<MethodBase>()
            .Concat(type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            .Concat(type.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic).SelectMany(AllMethods));

    /// <summary>
    /// Owner is empty when the method's parent is not a plain type reference. ParameterCount is the
    /// required parameter count, including an extension method's first parameter.
    /// </summary>
    private sealed record GenericCall(string Owner, string Name, string[] TypeArguments, int ParameterCount);

    /// <summary>
    /// The generic method instantiations (MethodSpec tokens) a method body calls, decoded from the
    /// assembly's metadata: a MetadataLoadContext reads IL but resolves no tokens.
    /// </summary>
    private static IEnumerable<GenericCall> GenericCalls(MethodBase method, MetadataReader metadata)
    {
        // A method without a body yields an empty array and so no calls.
        var il = method.GetMethodBody()?.GetILAsByteArray() ?? [];
        foreach (var (op, i) in CompiledIl.Instructions(il))
        {
            // The operand is a little-endian metadata token, so its fourth byte is the table
            // number; in ECMA-335, table 0x2B is MethodSpec. Calls through MemberRef or MethodDef
            // tokens are non-generic call sites and are passed over.
            if ((op == OpCodes.Call || op == OpCodes.Callvirt) && il[i + 3] == 0x2B)
            {
                // The low three bytes are the row: the token 0x2B000005 names MethodSpec row 5.
                var spec = metadata.GetMethodSpecification(MetadataTokens.MethodSpecificationHandle(BitConverter.ToInt32(il, i) & 0xFFFFFF));
                // The instantiation blob decodes to the type argument names, in declaration order.
                var arguments = spec.DecodeSignature(TypeNames.Instance, null).ToArray();
                // Methods from other assemblies, such as the DI extensions, are MemberReferences;
                // generic methods defined in the client itself are not yielded.
                if (spec.Method.Kind == HandleKind.MemberReference)
                {
                    var member = metadata.GetMemberReference((MemberReferenceHandle)spec.Method);
                    // A member of a generic type instantiation has a TypeSpecification parent and
                    // gets an empty owner, so the GetService filter cannot match it.
                    var owner = member.Parent.Kind == HandleKind.TypeReference
                        ? TypeNames.Instance.GetTypeFromReference(metadata, (TypeReferenceHandle)member.Parent, 0)
                        : string.Empty;
                    // RequiredParameterCount excludes vararg extras and counts an extension
                    // method's first parameter, since that is an ordinary static parameter.
                    var parameters = member.DecodeMethodSignature(TypeNames.Instance, null).RequiredParameterCount;
                    yield return new GenericCall(owner, metadata.GetString(member.Name), arguments, parameters);
                }
            }
        }
    }

    /// <summary>Type names as Type.FullName writes them (generic instantiations aside).</summary>
    private sealed class TypeNames : ISignatureTypeProvider<string, object?>
    {
        /// <summary>
        /// It keeps no state, so one shared instance serves every decode.
        /// </summary>
        public static readonly TypeNames Instance = new();
        /// <summary>
        /// PrimitiveTypeCode member names follow the System type names: Int32 gives System.Int32
        /// and String gives System.String, so they compare equal to Type.FullName.
        /// </summary>
        public string GetPrimitiveType(PrimitiveTypeCode typeCode) => "System." + typeCode;
        /// <summary>
        /// A nested definition is joined to its declaring type with '+', as Type.FullName writes
        /// it.
        /// </summary>
        public string GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind)
        {
            var type = reader.GetTypeDefinition(handle);
            return type.IsNested
                ? GetTypeFromDefinition(reader, type.GetDeclaringType(), rawTypeKind) + "+" + reader.GetString(type.Name)
                : reader.GetString(type.Namespace) + "." + reader.GetString(type.Name);
        }
        /// <summary>
        /// A resolution scope that is another type reference marks a nested type. Otherwise the
        /// scope is a module or assembly, and namespace and name stand alone.
        /// </summary>
        public string GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind)
        {
            var type = reader.GetTypeReference(handle);
            return type.ResolutionScope.Kind == HandleKind.TypeReference
                ? GetTypeFromReference(reader, (TypeReferenceHandle)type.ResolutionScope, rawTypeKind) + "+" + reader.GetString(type.Name)
                : reader.GetString(type.Namespace) + "." + reader.GetString(type.Name);
        }
        public string GetTypeFromSpecification(MetadataReader reader, object? genericContext, TypeSpecificationHandle handle, byte rawTypeKind) =>
            reader.GetTypeSpecification(handle).DecodeSignature(this, genericContext);
        /// <summary>
        /// Instantiations come out as Name`1&lt;Arg1,Arg2&gt;, which differs from Type.FullName's
        /// bracketed form.
        /// </summary>
        public string GetGenericInstantiation(string genericType, ImmutableArray<string> typeArguments) => $"{genericType}<{string.Join(",", typeArguments)}>";
        public string GetArrayType(string elementType, ArrayShape shape) => elementType + "[,]";
        public string GetSZArrayType(string elementType) => elementType + "[]";
        public string GetByReferenceType(string elementType) => elementType + "&";
        public string GetPointerType(string elementType) => elementType + "*";
        public string GetPinnedType(string elementType) => elementType;
        /// <summary>
        /// Custom modifiers are dropped, so a modified type keeps its plain name.
        /// </summary>
        public string GetModifiedType(string modifier, string unmodifiedType, bool isRequired) => unmodifiedType;
        public string GetFunctionPointerType(MethodSignature<string> signature) => "fnptr";
        /// <summary>
        /// Unbound method and type parameters are written !!n and !n, as IL writes them.
        /// </summary>
        public string GetGenericMethodParameter(object? genericContext, int index) => "!!" + index;
        public string GetGenericTypeParameter(object? genericContext, int index) => "!" + index;
    }
}
