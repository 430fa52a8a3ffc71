/*
 * Turns one JSON request from the web page into a call on the Word context and returns the reply
 * as JSON. Dispatch reads the id, method and params fields. Invoke then finds the method in a
 * table built from both context interfaces, keyed by name with a lowercase first letter, so
 * ReadSelection answers to readSelection. Write methods run only when writing was enabled and the
 * context also implements the write interface. Any failure, bad JSON included, still yields a
 * reply that echoes the id with ok false and the error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

namespace IxreLin.WordHost.Bridge;

public sealed class BridgeDispatcher
{
    private static readonly Dictionary<string, MethodInfo> Methods = typeof(IWordReadOnlyContext).GetMethods()
        .Concat(typeof(IWordCoreWriteContext).GetMethods())
        .ToDictionary(method => char.ToLowerInvariant(method.Name[0]) + method.Name.Substring(1), StringComparer.Ordinal);

    private readonly IWordReadOnlyContext context;
    private readonly bool coreWriteEnabled;
    private readonly JavaScriptSerializer serializer = new() { MaxJsonLength = int.MaxValue };

    public BridgeDispatcher(IWordReadOnlyContext context, bool coreWriteEnabled)
    {
        this.context = context ?? throw new ArgumentNullException(nameof(context));
        this.coreWriteEnabled = coreWriteEnabled;
    }

    public string Dispatch(string webMessageJson)
    {
        object? id = null;
        try
        {
            if (serializer.DeserializeObject(webMessageJson) is not Dictionary<string, object?> message)
            {
                throw new InvalidOperationException("The bridge message is not a JSON object.");
            }

            message.TryGetValue("id", out id);
            message.TryGetValue("method", out var name);
            message.TryGetValue("params", out var parameters);
            var result = Invoke(Convert.ToString(name) ?? string.Empty, parameters as Dictionary<string, object?> ?? new());
            return serializer.Serialize(new Dictionary<string, object?> { ["id"] = id, ["ok"] = true, ["result"] = result });
        }
        catch (Exception ex)
        {
            return serializer.Serialize(new Dictionary<string, object?> { ["id"] = id, ["ok"] = false, ["error"] = ex.Message });
        }
    }

    private object? Invoke(string name, Dictionary<string, object?> parameters)
    {
        if (!Methods.TryGetValue(name, out var method))
        {
            throw new InvalidOperationException($"Unknown bridge method: {name}");
        }

        if (method.DeclaringType == typeof(IWordCoreWriteContext)
            && (!coreWriteEnabled || context is not IWordCoreWriteContext))
        {
            throw new InvalidOperationException("IxreLin core write is disabled.");
        }

        try
        {
            // Parameterless methods get no arguments. The rest get the params object as their
            // single argument, or an empty one when the request lacked it or it was not an object.
            return method.Invoke(context, method.GetParameters().Length == 0 ? null : new object[] { parameters });
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            // Unwrapping lets Dispatch report the context's own error message instead of the
            // reflection wrapper's.
            throw ex.InnerException;
        }
    }
}
