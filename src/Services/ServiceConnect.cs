using System.Net.Http.Headers;
using System.Text;
using Evvilio.Models;
using Newtonsoft.Json;

namespace Evvilio.Services;

/// <summary>
/// Client of the app's web API. A path ("Token", "api/X" or "/api/X") is joined under the App resource
/// "webapiurl"; with auth the session's token goes as a bearer token (none is sent while no one is signed in).
/// No call resumes on the caller's context, so a caller may block on it.
/// </summary>
public class ServiceConnect<T>
{
    private static readonly HttpClient client = new HttpClient();

    private static HttpRequestMessage Request(HttpMethod method, string path, bool auth)
    {
        string url = Application.Current.Resources["webapiurl"].ToString().TrimEnd('/') + "/" + path.TrimStart('/');
        var request = new HttpRequestMessage(method, url);
        if (auth && !string.IsNullOrEmpty(SessionData.Token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SessionData.Token);
        return request;
    }

    public async Task<HttpResponseMessage> POST_URL_ENCODED(string path, string formBody, bool auth = false)
    {
        var request = Request(HttpMethod.Post, path, auth);
        request.Content = new StringContent(formBody, Encoding.UTF8, "application/x-www-form-urlencoded");
        return await client.SendAsync(request).ConfigureAwait(false);
    }

    /// <summary>GETs path + query and reads the answer as T; default(T) when the call fails.</summary>
    public async Task<T> RefreshDataAsync(string path, string query, bool auth)
    {
        try
        {
            var response = await client.SendAsync(Request(HttpMethod.Get, path + query, auth)).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return default;
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
        catch (Exception)
        {
            return default;
        }
    }

    /// <summary>POSTs a JSON body; true when the server answers true. A failed connection throws.</summary>
    public async Task<bool> PostDataAsync(string path, string jsonBody, bool auth = true)
    {
        var request = Request(HttpMethod.Post, path, auth);
        request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        var response = await client.SendAsync(request).ConfigureAwait(false);
        return response.IsSuccessStatusCode && JsonConvert.DeserializeObject<bool>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
    }
}
