/*
 * Runs a browser-based third-party login. Login arms a one-shot timeout, starts a localhost
 * HttpListener on a random high port, and opens the browser at a login URL whose redirect points
 * back to that port's /login path. A long-running task waits for the redirect, stores the session
 * id, fetches user info, validates the licence, answers with a success or failure page and raises
 * LoginSucceeded or LoginFailed. The timer, the task and Close share _httpListener; closing it
 * ends the waiting task, whose finally clears _requestTask so the next Login opens a fresh
 * listener.
 */
using AppWriter.Extensions;
using AppWriter.Helpers;
using AppWriter.GarveTec_API;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using static AppWriter.Core.ConfigurationManager;

namespace AppWriter.Login
{
    public class BrowserLoginManager
    {
        /// <summary>
        /// The event accessors store handlers here, keyed by the two token objects below.
        /// </summary>
        private readonly EventHandlerList Events = new EventHandlerList();
        private readonly object EventLoginFailed = new object();
        private readonly object EventLoginSucceeded = new object();

        private readonly AppWriterService _service;
        private readonly System.Timers.Timer _loginTimer;
        private readonly Random _random = new Random();

        private IHtmlResponse _htmlResponse;
        private HttpListener _httpListener;
        /// <summary>
        /// Non-null while a HandleRequest task runs; StartHttpListener then reuses the open
        /// listener.
        /// </summary>
        private Task _requestTask;

        /// <summary>
        /// Initializes a new instance of the <see cref="BrowserLoginManager"/> class.
        /// </summary>
        /// <param name="service">The Wapp service, needed for internal <see cref="AppWriterService.ApiRequests"/>.</param>
        public BrowserLoginManager(AppWriterService service)
        {
            _service = service;
            _loginTimer = new System.Timers.Timer();
            // AutoReset false makes Elapsed fire once per Start, so an attempt times out at most
            // once.
            _loginTimer.AutoReset = false;
            _loginTimer.Elapsed += _loginTimer_Elapsed;
        }

        /// <summary>
        /// Starts login flow.
        /// </summary>
        /// <param name="thirdPartyLoginProvider">The third party login provider.</param>
        /// <param name="loginTimeout">The timeout (in milliseconds) for user login from browser.</param>
        public void Login(ThirdPartyLoginProvider thirdPartyLoginProvider, IHtmlResponse htmlResponse, double loginTimeout)
        {
            _htmlResponse = htmlResponse;
            // Stopping before setting Interval restarts the countdown from zero when Login is
            // called again during a running attempt.
            _loginTimer.Stop();
            _loginTimer.Interval = loginTimeout;
            _loginTimer.Start();
            var port = StartHttpListener();
            JObject parameters = new JObject()
            {
                {"provider", thirdPartyLoginProvider.ToString()},
                {"redirect", string.Format("http://localhost:{0}/login", port)},
                {"direct", true},
            };

            var url = AppWriterService.APPWRITER_SCHEME + "://services." + AppWriterService.APPWRITER_HOST + "/user/getOpenIdLoginUrl?parameters="
                + UriHelper.EscapeDataString(parameters.ToString(Formatting.None))
                + "&application=appwriter_windows";
            Process.Start(url);
        }

        private int StartHttpListener()
        {
            if (_requestTask != null)
            {
                return int.Parse(Regex.Match(_httpListener.Prefixes.First(), @"\d+").Value);
            }

            _httpListener = new HttpListener();
            int port = -1;
            int retryCount = 0;
            while (true)
            {
                // Random.Next excludes its upper bound, so ports range from 49152 to 65534.
                port = _random.Next(49152, 65535);
                _httpListener.Prefixes.Clear();
                _httpListener.Prefixes.Add("http://localhost:" + port + "/");

                try
                {
                    _httpListener.Start();
                    break;
                }
                catch(Exception exception)
                {
                    Logger.LogExeption(exception, exception.Message);
                    // retryCount reaches 11 on the eleventh failed Start, so at most eleven ports
                    // are tried before the exception propagates to Login.
                    if(++retryCount > 10)
                    {
                        throw;
                    }
                    _httpListener = new HttpListener();
                }
            }
            _requestTask = HandleRequest();

            return port;
        }

        private Task HandleRequest()
        {
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    bool gotRequest = false;
                    while (!gotRequest)
                    {
                        // Blocks until a request arrives; closing the listener from the timer or
                        // Close ends the wait with an exception caught below.
                        HttpListenerContext context = _httpListener.GetContext();
                        // Lowercasing makes the path test case-insensitive; any other path is
                        // closed without content and the loop keeps waiting.
                        if (context.Request.Url.AbsolutePath.ToLower() != "/login")
                        {
                            context.Response.Close();
                            continue;
                        }

                        // Stopped on the first /login request so the timeout cannot fire while the
                        // server calls below run.
                        _loginTimer.Stop();
                        NameValueCollection loginData = new NameValueCollection();
                        loginData.FillFromString(context.Request.Url.Query.TrimStart(new[] { '?' }),
                                                 true, Encoding.UTF8);
                        if (!string.IsNullOrEmpty(loginData["errorCode"]))
                        {
                            // The server's refusal: the browser gets the failure page with its code.
                            var failure = Encoding.UTF8.GetBytes(_htmlResponse.GetLoginFailureHtml(loginData["locale"], loginData["errorCode"]));
                            context.Response.KeepAlive = false;
                            context.Response.ContentLength64 = failure.Length;
                            context.Response.ContentType = "text/html; charset=UTF-8";
                            context.Response.OutputStream.Write(failure, 0, failure.Length);
                            context.Response.OutputStream.Close();
                            // Handlers receive BROWSER_LOGIN_UNEXPECTED here; the server's own
                            // code appears only on the page.
                            OnLoginFailed("BROWSER_LOGIN_UNEXPECTED");
                            return;
                        }

                        bool wappLoginSucceeded = false;
                        UserInfo userInfo = null;
                        string errorCode = null;
                        // Stored before GetUserInfo is called, and nothing below clears it if
                        // validation then fails.
                        Core.ConfigurationManager.Configuration.SessionId = loginData["sessionId"];
                        _service.ApiRequests.SetMachineId(loginData["machineId"]);
                        try
                        {
                            userInfo = _service.ApiRequests.GetUserInfo();
                            // A null userInfo throws here and ends in the generic catch with
                            // BROWSER_LOGIN_UNEXPECTED; a null AWLicenseInfo instead yields
                            // NO_LICENSE from Validate.
                            LicenseValidationResult licenseCheckResult = LicenseValidator.Validate(userInfo.AWLicenseInfo);
                            if (!licenseCheckResult.IsValid)
                            {
                                errorCode = licenseCheckResult.ErrorCode;
                            }
                            wappLoginSucceeded = licenseCheckResult.IsValid;
                        }
                        catch (LicenseValidationException ex)
                        {
                            Logger.LogExeption(ex, ex.Message);
                            // The exception message serves directly as the error code for the page
                            // and for LoginFailed.
                            errorCode = ex.Message;
                        }
                        catch (Exception ex)
                        {
                            Logger.LogExeption(ex, ex.Message);
                            errorCode = "BROWSER_LOGIN_UNEXPECTED";
                        }

                        // The browser gets its page, in the locale from the query, before any
                        // event is raised.
                        string responseString = wappLoginSucceeded ? _htmlResponse.GetLoginSuccessHtml(loginData["locale"])
                                                                   : _htmlResponse.GetLoginFailureHtml(loginData["locale"], errorCode);
                        var buffer = Encoding.UTF8.GetBytes(responseString);
                        context.Response.KeepAlive = false;
                        context.Response.ContentLength64 = buffer.Length;
                        context.Response.ContentType = "text/html; charset=UTF-8";
                        context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                        context.Response.OutputStream.Close();

                        // Events are raised on this task's thread, so UI handlers must marshal to
                        // their own thread.
                        if (wappLoginSucceeded)
                        {
                            OnLoginSucceeded(userInfo);
                        }
                        else
                        {
                            OnLoginFailed(errorCode);
                        }
                        gotRequest = true;
                    }
                }
                catch(Exception exception)
                {
                    Logger.LogExeption(exception, exception.Message);
                }
                finally
                {
                    // Clearing _requestTask lets the next Login open a new listener on a new port.
                    _httpListener.Close();
                    _requestTask = null;
                }
            }, TaskCreationOptions.LongRunning);
        }

        private void _loginTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs on a thread-pool thread; closing the listener ends the blocked GetContext,
            // whose exception HandleRequest logs before its finally runs.
            _httpListener?.Close();
            OnLoginFailed("BROWSER_LOGIN_TIMEOUT");
        }

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public void Close()
        {
            // Ends a waiting request task the same way the timeout does, but raises no event.
            _httpListener?.Close();
        }

        /// <summary>
        /// With no handler registered the lookup yields null and nothing is invoked.
        /// </summary>
        private void OnLoginFailed(string errorCode)
        {
            (Events[EventLoginFailed] as EventHandler<LoginFailedEventArgs>)?.Invoke(this, new LoginFailedEventArgs(errorCode));
        }

        private void OnLoginSucceeded(UserInfo userInfo)
        {
            (Events[EventLoginSucceeded] as EventHandler<LoginSucceededEventArgs>)?.Invoke(this, new LoginSucceededEventArgs(userInfo));
        }

        /// <summary>
        /// Occurs when login failed.
        /// </summary>
        public event EventHandler<LoginFailedEventArgs> LoginFailed
        {
            add { Events.AddHandler(EventLoginFailed, value); }
            remove { Events.RemoveHandler(EventLoginFailed, value); }
        }

        /// <summary>
        /// Occurs when login succeeded.
        /// </summary>
        public event EventHandler<LoginSucceededEventArgs> LoginSucceeded
        {
            add { Events.AddHandler(EventLoginSucceeded, value); }
            remove { Events.RemoveHandler(EventLoginSucceeded, value); }
        }
    }
}
