using System.Reflection;

namespace RallaTro.IO.Reflection.Services;

/// <summary>
/// Finds registered services by the interfaces their classes implement, and calls their methods
/// by name.
/// </summary>
public class ReflectionService
{
    private IServiceProvider _serviceProvider;

    public ReflectionService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Returns the registered service instances whose class implements the interface; an open
    /// generic such as IDataRepository&lt;&gt; matches every closed form of it.
    /// </summary>
    public IEnumerable<object> GetAllServicesImplementingInterfaceAdvanced(Type interfaceType)
    {
        return AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(GetLoadableTypes)
            .Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters)
            .Where(t => t.GetInterfaces().Any(i => i == interfaceType || (i.IsGenericType && i.GetGenericTypeDefinition() == interfaceType)))
            .Select(t => _serviceProvider.GetService(t))
            .Where(s => s != null)
            .Select(s => s!)
            .ToList();
    }

    /// <summary>
    /// Calls the public instance method of that name and parameter count on the target and returns
    /// its result, or null where target or method is missing.
    /// </summary>
    public object? GetMethodeResponse(object? target, string methodName, object[]? parameters = null)
    {
        var method = target?.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == (parameters?.Length ?? 0));
        return method?.Invoke(target, parameters);
    }

    private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.Where(t => t != null).Select(t => t!);
        }
    }
}
