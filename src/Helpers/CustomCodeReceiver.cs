/*
 * Runs the Google OAuth loopback flow: it opens the system browser at the authorization URL, then
 * waits on a temporary HttpListener for the redirect that carries the authorization code. The port
 * is chosen once in the constructor and shared by RedirectUri and the picker server, so the
 * post-sign-in page can poll the same origin. LaunchLocalPickerAsync later binds that port again
 * to serve a picker page built from an embedded asset, and finishes when the page posts its
 * selection to /picked. Progress text goes to the messenger as GoogleAuthBrowserStatusMessage.
 */
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Messages;
using DalveTro.Models;

using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;

using Serilog;

using Avalonia.Platform;

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DalveTro.Helpers;

public class CustomCodeReceiver : ICodeReceiver {
    /// <summary>
    /// Fixed at construction by GetAvailablePort. ReceiveCodeAsync and LaunchLocalPickerAsync both
    /// bind it, so they must run one after the other and never overlap.
    /// </summary>
    private readonly int port;
    private readonly IMessenger? _messenger;
	private readonly bool _enablePickerRedirect;

    /// <summary>
    /// Becomes true only once a code has been read from the redirect query string.
    /// </summary>
    public bool HandledAuth { get; private set; }
    /// <summary>
    /// HttpListener prefixes must end in a slash. The same string is used for the listener and
    /// reported as the redirect target, so the two always agree.
    /// </summary>
    public string RedirectUri => $"http://localhost:{port}/oauth2redirect/";

	public CustomCodeReceiver(IMessenger? messenger, bool enablePickerRedirect = false) {
		// A null messenger throws ArgumentNullException here.
		_messenger = messenger ?? throw new ArgumentNullException(nameof(messenger));
		_enablePickerRedirect = enablePickerRedirect;
		port = GetAvailablePort();
	} // End of Method constructor

	public async Task<AuthorizationCodeResponseUrl> ReceiveCodeAsync(AuthorizationCodeRequestUrl url, CancellationToken taskCancellationToken) {
		string authorizationUrl = url.Build().AbsoluteUri;
		HttpListener httpListener = new HttpListener();
		httpListener.Prefixes.Add(RedirectUri);
		// The listener is started before the browser is launched, so a fast redirect cannot arrive
		// at a closed port.
		httpListener.Start();
		Log.Debug("OAuth HttpListener started on {RedirectUri}", RedirectUri);

		try {
			Log.Debug("Opening system browser for Google authentication: {AuthUrl}", authorizationUrl);
			BrowserUtils.OpenUrl(authorizationUrl);
			TrySendStatus("Browser opened for Google authentication.");
			// Only the first request is handled. After 300 seconds WaitAsync throws
			// TimeoutException, and the general catch rethrows it. Cancellation throws
			// OperationCanceledException, which the first catch turns into a TimeoutException.
			HttpListenerContext context = await httpListener
				.GetContextAsync()
				.WaitAsync(TimeSpan.FromSeconds(300), taskCancellationToken);


			NameValueCollection query = context.Request.QueryString;
            // An error parameter takes precedence over any code in the same query.
            if (!string.IsNullOrEmpty(query["error"])) {
                throw new Exception($"OAuth error: {query["error"]} ({query["error_description"]})");
            }
            string authorizationCode = query["code"] ?? throw new Exception("Authorization code not received.");
			HandledAuth = true;

            // The page polls /ready every 400 ms. Fetches fail until LaunchLocalPickerAsync binds
            // the port again, because this listener closes in the finally block. The first OK
            // answer replaces the page with /picker. Braces are doubled because the string is
            // interpolated.
            if (_enablePickerRedirect)
            {
                string page = $@"
                        <html><head><meta charset='utf-8'><title>Launching Picker…</title></head>
                        <body style='font-family:Arial,sans-serif; text-align:center; margin-top:3rem;'>
                          <h2>Signed in — launching Google Picker…</h2>
                          <script>
                            (function poll(){{
                              fetch('http://localhost:{port}/ready', {{cache:'no-store'}})
                                .then(r => r.ok ? location.replace('http://localhost:{port}/picker') : setTimeout(poll, 400))
                                .catch(_ => setTimeout(poll, 400));
                            }})();
                          </script>
                          <noscript><p>Please enable JavaScript, then try again.</p></noscript>
                        </body></html>";
                await WriteHtmlAsync(context.Response, page);
            }
            else
            {
				// This string is not interpolated, so its braces reach the browser exactly as
				// written.
				string page = @"
                                    <html><head><meta charset='utf-8'><title>Signed in</title></head>
                                    <body style='font-family:Arial,sans-serif; text-align:center; margin-top:3rem;'>
                                      <h2>Authentication complete</h2>
                                      <h3>You can close this tab.</h3>
                                      <script>try{ window.close(); }catch(e){{}}</script>
                                    </body></html>";
                await WriteHtmlAsync(context.Response, page);
            }

			// Only Code is filled in on the returned response.
			return new AuthorizationCodeResponseUrl { Code = authorizationCode };
		} catch (OperationCanceledException) {
			Log.Error("Google authentication was cancelled or timed out");
			throw new TimeoutException("Authorization request timed out.");
		} catch (Exception ex) {
			Log.Error(ex, "An error occurred during Google authentication.");
			throw;
		} finally {
			// Stopping here frees the port so the picker listener can bind it afterwards.
			httpListener.Stop();
			httpListener.Close();
		}
	} // End of Method ReceiveCodeAsync

	/// <summary>
	/// Returns the picked items, a result marked Cancelled, or a TimeoutException after five
	/// minutes. The method throws ArgumentNullException for a blank apiKey or accessToken; appId is
	/// not checked.
	/// </summary>
	public async Task<PickResult> LaunchLocalPickerAsync(
	string apiKey,
	string accessToken,
	string appId,
	bool multiple = false,
		CancellationToken ct = default,
        bool openBrowser = true,
        string lastParentFolder = "")
    {
            if (string.IsNullOrWhiteSpace(apiKey)) throw new ArgumentNullException(nameof(apiKey));
            if (string.IsNullOrWhiteSpace(accessToken)) throw new ArgumentNullException(nameof(accessToken));
            string prefix = $"http://localhost:{port}/";       // a dedicated local server
            HttpListener? listener = new HttpListener();
		try {
			listener.Prefixes.Add(prefix);
			listener.Start();

			// RunContinuationsAsynchronously keeps the awaiting caller from resuming inline on the
			// listener loop when TrySetResult runs.
			var tcs = new TaskCompletionSource<PickResult>(TaskCreationOptions.RunContinuationsAsynchronously);

			// The loop serves one request at a time until /picked arrives. Passing ct to Task.Run
			// only stops the loop from starting if ct is already cancelled.
			_ = Task.Run(async () => {
				try {
					while (listener.IsListening) {
						HttpListenerContext ctx = await listener.GetContextAsync();
						HttpListenerRequest req = ctx.Request;
						HttpListenerResponse res = ctx.Response;

						PickResult result = new PickResult();
                        string path = req.Url!.AbsolutePath;

						if (path.Equals("/", StringComparison.OrdinalIgnoreCase) ||
							path.Equals("/picker", StringComparison.OrdinalIgnoreCase)) {
                            var html = GetPickerHtml(apiKey, accessToken, appId, multiple, lastParentFolder);
                            await WriteHtmlAsync(res, html);
						} else if (path.Equals("/ready", StringComparison.OrdinalIgnoreCase)) {
							// This 200 answer is what the polling redirect page waits for.
							res.StatusCode = 200;
							await WriteHtmlAsync(res, "ok");
                        } else if (path.Equals("/favicon.ico", StringComparison.OrdinalIgnoreCase)) {
                            res.StatusCode = 204;
                            res.OutputStream.Close();
                        } else if (path.Equals("/picked", StringComparison.OrdinalIgnoreCase)) {
							// Accept JSON even if Content-Type is missing
							if (!string.Equals(req.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase) ||
								req.ContentLength64 <= 0) {
								// A non-POST request, or one whose ContentLength64 is 0 or -1
								// (unknown length, as with chunked bodies), counts as a
								// cancellation.
								result = new PickResult { Cancelled = true };
							} else if (string.Equals(req.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase)) {
								try {
									using StreamReader sr = new StreamReader(req.InputStream, req.ContentEncoding);
									string json = await sr.ReadToEndAsync();

									var jsonOptions = new JsonSerializerOptions {
										PropertyNameCaseInsensitive = true
									};

									// Determine payload type
									ReadOnlySpan<char> trimmed = json.AsSpan().TrimStart();
									// The payload shape is chosen by its first non-space
									// character. "[]" gives an empty Items list and Cancelled =
									// true. An object deserializes straight into PickResult.
									if (trimmed.Length == 0) {
										result.Cancelled = true;
									} else if (trimmed[0] == '[') {
										var list = JsonSerializer.Deserialize<List<PickItem>>(json, jsonOptions)
												   ?? new List<PickItem>();
										result.Items = list;
										result.Cancelled = list.Count == 0;
									} else {
										result = JsonSerializer.Deserialize<PickResult>(json, jsonOptions) ?? new PickResult { Cancelled = true };
										result.Items ??= new List<PickItem>();
									}
								} catch (Exception) {
									// Malformed JSON never faults the task; it becomes a
									// cancellation.
									result = new PickResult { Cancelled = true };
								}
							}

                            // The reply is written before the result is published, so the browser
                            // tab gets its page. The return then exits the loop, and the finally
                            // block stops the listener.
                            await WriteHtmlAsync(res, "<html><body><h2>Thanks! You can close this tab.</h2></body></html>");
							tcs.TrySetResult(result);
							return; // stop the loop after a result
						} else {
							res.StatusCode = 404;
							await WriteHtmlAsync(res, "<html><body><h>Not Found</h2></body></html>");
						}
					}
				} catch (HttpListenerException) {
					// listener stopped; ignore
				} catch (Exception ex) {
					// Any other failure is passed to the waiting caller through the
					// TaskCompletionSource.
					Serilog.Log.Error(ex, "Picker server error");
					tcs.TrySetException(ex);
				} finally {
					try { listener.Stop(); listener.Close(); } catch { }
				}
			}, ct);

			if (openBrowser) {
				BrowserUtils.OpenUrl(prefix + "picker");
				TrySendStatus("Browser opened to select Google sheet.");
            }
			// On timeout or cancellation, the outer finally disposes the listener. The pending
			// GetContextAsync then throws HttpListenerException, which ends the loop quietly.
			return await tcs.Task.WaitAsync(TimeSpan.FromMinutes(5), ct);
		} finally {
			((IDisposable?)listener)?.Dispose() ;
		}
	} // End of Method LaunchLocalPickerAsync


    /// <summary>
    /// Loads the embedded picker.html and swaps each commented marker for a JavaScript literal. A
    /// marker that does not match exactly is left in place, so its default ('' or false) stays.
    /// </summary>
    private static string GetPickerHtml(string apiKey, string accessToken, string appId, bool allowMultiple, string lastParentFolder = "")
    {
        // Escapes backslashes and single quotes and drops CR/LF, so each value stays inside one
        // single-quoted literal; for example O'Brien becomes O\'Brien.
        string JsEscape(string s) =>
            s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", "");

        var uri = new Uri("avares://DalveTro/Assets/Resources/picker.html");
        using var stream = AssetLoader.Open(uri);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var html = reader.ReadToEnd();

        html = html
            .Replace("/*'{{API_KEY}}'*/ ''", "'" + JsEscape(apiKey) + "'")
            .Replace("/*'{{TOKEN}}'*/ ''", "'" + JsEscape(accessToken) + "'")
            .Replace("/*'{{PARENT_ID}}'*/ ''", "'" + JsEscape(lastParentFolder ?? string.Empty) + "'")
            .Replace("/*{{ALLOW_MULTIPLE}}*/ false", allowMultiple ? "true" : "false")
            .Replace("/*{{APP_ID}}*/ ''", "'" + JsEscape(appId) + "'");

        return html;
    }

    private static async Task WriteHtmlAsync(HttpListenerResponse response, string html) {
		// ContentLength64 comes from the UTF-8 byte count, not the string length, so non-ASCII
		// text such as the ellipsis and dash is sized correctly.
		byte[] buffer = Encoding.UTF8.GetBytes(html);
		response.ContentType = "text/html; charset=utf-8";
		response.ContentLength64 = buffer.Length;
		await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
		// Closing the output stream sends the response. Every handler relies on this, including
		// the plain "ok" reply.
		response.OutputStream.Close();
	} // End of Method WriteHtmlAsync

	/// <summary>
	/// Messenger exceptions are swallowed so a failed status update never interrupts
	/// authentication. success defaults to false.
	/// </summary>
	private void TrySendStatus(string message, bool success = false) {
        try { _messenger?.Send(new GoogleAuthBrowserStatusMessage(message, success)); }
        catch { /* ignore */ }
    } // End of Method TrySendStatus

    static int GetAvailablePort() {
        // find a free port
        using var l = new TcpListener(IPAddress.Loopback, 0);
        // Binding port 0 lets the OS pick a free loopback port. It is read and released at once so
        // HttpListener can bind it later.
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    } // End of Method GetAvailablePort
}
