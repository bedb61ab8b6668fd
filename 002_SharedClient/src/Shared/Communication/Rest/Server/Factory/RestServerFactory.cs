using System.Net;
using System.Reflection;
using System.Text;
using System.Web;
using Shared.Http.Server;

namespace Shared.Communication.Rest.Server.Factory;

/// <summary>
/// Makes HTTP servers that call methods of a service object.
/// </summary>
public static class RestServerFactory
{
    /// <summary>
    /// A server where "/name" calls the service's public method "name" (any case). Its string
    /// parameters are taken by name from the form fields of the body
    /// (application/x-www-form-urlencoded) and from the query. The method's string result, if any,
    /// is the reply; an unknown name is answered 404, a missing parameter 400.
    /// </summary>
    public static HttpServer CreateWwwFormRestServer(int port, object service)
    {
        return new HttpServer(port, context => CallServiceAsync(context, service));
    }

    private static async Task CallServiceAsync(HttpListenerContext context, object service)
    {
        var name = context.Request.Url?.AbsolutePath.Trim('/') ?? "";
        var method = service.GetType()
            .GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(m => m.DeclaringType != typeof(object) &&
                                 string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
        if (method == null)
        {
            context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            return;
        }

        var values = HttpUtility.ParseQueryString(context.Request.Url?.Query ?? "");
        if (context.Request.HasEntityBody)
        {
            using var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8);
            var body = await reader.ReadToEndAsync().ConfigureAwait(false);
            values.Add(HttpUtility.ParseQueryString(body));
        }

        var parameters = method.GetParameters();
        var arguments = new object?[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
        {
            var value = values[parameters[i].Name];
            if (value == null && !parameters[i].HasDefaultValue)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                return;
            }

            arguments[i] = value ?? parameters[i].DefaultValue;
        }

        var result = method.Invoke(service, arguments);
        if (result is Task task)
        {
            await task.ConfigureAwait(false);
            result = task.GetType().IsGenericType ? task.GetType().GetProperty("Result")?.GetValue(task) : null;
        }

        context.Response.StatusCode = (int)HttpStatusCode.OK;
        if (result is string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.ContentType = "text/plain; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        }
    }
}
