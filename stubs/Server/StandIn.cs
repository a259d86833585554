// Stand-in plumbing of the example host (not the server's code): a DispatchProxy that hands each call of a
// server interface to the method of the same name and parameter types on a plain stand-in class, so that a
// stand-in holds only the members the plugin calls; any other member throws NotSupportedException.
using System.Reflection;

namespace Jellyfin.Plugin.BetterJellyfin.Host;

public class StandIn<T> : DispatchProxy
    where T : class
{
    private object _target = null!;

    public static T Of(object target)
    {
        var proxy = Create<T, StandIn<T>>();
        ((StandIn<T>)(object)proxy)._target = target;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // A generic method is matched by its definition, as the stand-in's generic method is written.
        var definition = method!.IsGenericMethod ? method.GetGenericMethodDefinition() : method;
        var wanted = definition.GetParameters().Select(p => p.ParameterType).ToArray();
        var found = _target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(m => m.Name == method.Name && Same(m, method, wanted));
        if (found == null)
        {
            throw new NotSupportedException($"{typeof(T).Name}.{method.Name} is not part of the example host.");
        }

        if (found.IsGenericMethodDefinition)
        {
            found = found.MakeGenericMethod(method.GetGenericArguments());
        }

        try
        {
            return found.Invoke(_target, args);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            throw;
        }
    }

    private static bool Same(MethodInfo candidate, MethodInfo method, Type[] wanted)
    {
        var have = candidate.GetParameters();
        if (have.Length != wanted.Length || candidate.IsGenericMethodDefinition != method.IsGenericMethod)
        {
            return false;
        }

        for (var i = 0; i < have.Length; i++)
        {
            var a = have[i].ParameterType;
            var b = wanted[i];
            if (a != b && !(a.ContainsGenericParameters || b.ContainsGenericParameters) )
            {
                return false;
            }

            if (a.ContainsGenericParameters != b.ContainsGenericParameters || (a.ContainsGenericParameters && a.Name != b.Name))
            {
                return false;
            }
        }

        return true;
    }
}
