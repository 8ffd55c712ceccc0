/*
 * Talks to a web service over HTTP GET. It reads settings and commands, sends status and call
 * history, reads the service version, and asks SwitchWS for the service URL of a user. Each call
 * builds its URL from fitURL, the method name and urlenc-encoded query values, applies the proxy
 * stored by setProxy, and reads the whole reply. Read replies are unwrapped from temp(...);,
 * checked with IsThisAnError, and deserialized with JavaScriptSerializer. Four of the calls share
 * a timeout counter that calls restartOCTI after repeated timeouts. Failures are logged and turned
 * into null, false or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using System.Web;
using System.Diagnostics;
using System.Reflection;
using OpenCTILibrary.Domain.Entities;
using OpenCTILibrary.Domain.Aggregates;
using OpenCTILibrary.Impl;
using SWBase.NET;

namespace CDCOCTILib.Impl
{
    public static class WSCom
    {
        /// <summary>
        /// Consecutive timeouts, counted across readSettings, readCommands, updateStatus and
        /// updateCallHistory, before restartOCTI is called.
        /// </summary>
        public const int NOOFTIMEOUTSBEFORERESTART = 2;

        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Shared timeout count. While it is -1, no request has succeeded yet, so timeouts are not
        /// counted and never trigger a restart. Any success sets it to 0. Example: a success, then
        /// a timeout (1), then another timeout (2, reaching the limit) resets it to 0 and restarts.
        /// A success between the two timeouts starts the count again.
        /// </summary>
        private static int countTimeouts = -1;

        /// <summary>
        /// With proxyurl empty, requests keep the proxy WebRequest gives them by default. These
        /// fields are static, so setProxy affects every later request from any caller.
        /// </summary>
        private static string proxyurl = "";
        private static string proxyuser = "";
        private static string proxypassword = "";

        /// <summary>
        /// Only stores the values, which take effect on the next request through addProxyIfNec; the
        /// password is not written to the log.
        /// </summary>
        public static void setProxy(string proxy_url, string proxy_user, string proxy_pw)
        {
            log.Debug(String.Format("Setting proxy to url {0} for user {1}...", proxy_url, proxy_user));
            proxyurl = proxy_url;
            proxyuser = proxy_user;
            proxypassword = proxy_pw;
        }

        /// <summary>
        /// Returns null when the reply is empty, reports an error or cannot be read; otherwise
        /// returns the deserialized list wrapped in OpenCTISettings. octiversion is sent as the
        /// version query value.
        /// </summary>
        public static OpenCTISettings readSettings(string url, string user, string password, int timeoutInMS, string octiversion)
        {
            OpenCTISettings retval = null;
            log.Debug("Reading Settings from " + url + " for " + user + "...");
            try
            {
                // callback=temp asks for the reply in the form temp(...);, which the unwrapping
                // below depends on.
                WebRequest request =
                    WebRequest.Create(fitURL(url) + "ReadSettings?participantId=" + urlenc(user) + "&password=" + urlenc(password) + "&callback=temp&version=" + urlenc(octiversion));

                addProxyIfNec(request, "Reading Settings");

                request.Method = "GET";
                // WebRequest.Timeout is in milliseconds and bounds the wait in GetResponse.
                request.Timeout = timeoutInMS;
                string response;
                using (var reader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    response = reader.ReadToEnd();
                }
                // Takes the text after temp( through SWUtil.getStrFrom; Left then cuts off the
                // last two characters.
                response = SWBase.NET.SWUtil.getStrFrom(response, "temp(", "");
                if (!String.IsNullOrEmpty(response))
                    response = response.Left(response.Length - 2); //2 mehr: Klammer zu und Semikolon
                if (String.IsNullOrEmpty(response))
                {
                    log.Error("Reading Settings from WS returns no result!");
                }
                else
                {
                    string errmsg = "";
                    // IsThisAnError only gets non-empty text here, so it reports true only for a
                    // reply that starts with the result-false prefix.
                    if (IsThisAnError(response, ref errmsg))
                    {
                        log.Error("Reading Settings from WS failed with: " + errmsg);
                    }
                    else
                    {
                        JavaScriptSerializer jsser = new JavaScriptSerializer();
                        jsser.RegisterConverters(new JavaScriptConverter[] { new OpenCTIObjectConverter() });
                        retval = new OpenCTISettings(jsser.Deserialize<List<OpenCTISetting>>(response));
                    }
                }
                // Reached for any completed reply, including empty or error replies, so only
                // timeouts with no success between them count toward a restart.
                countTimeouts = 0;
            }
            catch (WebException webex)
            {
                // Other WebExceptions, such as HTTP error statuses, are logged but leave the
                // counter unchanged.
                if (webex.Status == WebExceptionStatus.Timeout)
                {
                    if (countTimeouts >= 0) countTimeouts++;
                    log.Error("Timeout " + countTimeouts + " at reading settings", webex);
                    if (countTimeouts >= NOOFTIMEOUTSBEFORERESTART)
                    {
                        countTimeouts = 0;
                        log.Info("Restarting OCTI due to several timeouts...");
                        restartOCTI();
                    }
                }
                else
                {
                    log.Error("WebException reading Settings", webex);
                }
            }
            catch (Exception ex)
            {
                // Any other error, such as a JSON parse failure, is logged without touching the
                // timeout counter.
                log.Error("Error reading Settings from WS", ex);
            }
            return retval;
        }

        /// <summary>
        /// Same flow as readSettings but for commands, with the version query value fixed at 1.0.
        /// Returns null on any failure and shares the timeout counter.
        /// </summary>
        public static OpenCTICommands readCommands(string url, string user, string password, int timeoutInMS)
        {
            OpenCTICommands retval = null;
            try
            {
                WebRequest request =
                    WebRequest.Create(fitURL(url) + "ReadCommands?participantId=" + urlenc(user) + "&password=" + urlenc(password) + "&callback=temp&version=1.0");

                addProxyIfNec(request, "Reading Commands");

                request.Method = "GET";
                request.Timeout = timeoutInMS;
                string response;
                using (var reader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    response = reader.ReadToEnd();
                }
                response = SWBase.NET.SWUtil.getStrFrom(response, "temp(", "");
                if (!String.IsNullOrEmpty(response))
                    response = response.Left(response.Length - 2); //2 mehr: Klammer zu und Semikolon
                if (String.IsNullOrEmpty(response))
                {
                    log.Error("Reading Commands from WS returns no result!");
                }
                else
                {
                    string errmsg = "";
                    if (IsThisAnError(response, ref errmsg))
                    {
                        log.Error("Reading Commands from WS failed with: " + errmsg);
                    }
                    else
                    {
                        JavaScriptSerializer jsser = new JavaScriptSerializer();
                        jsser.RegisterConverters(new JavaScriptConverter[] { new OpenCTIObjectConverter() });
                        retval = new OpenCTICommands(jsser.Deserialize<List<OpenCTICommand>>(response));
                    }
                }
                countTimeouts = 0;
            }
            catch (WebException webex)
            {
                if (webex.Status == WebExceptionStatus.Timeout)
                {
                    if (countTimeouts >= 0) countTimeouts++;
                    log.Error("Timeout " + countTimeouts + " at reading Commands", webex);
                    if (countTimeouts >= NOOFTIMEOUTSBEFORERESTART)
                    {
                        countTimeouts = 0;
                        log.Info("Restarting OCTI due to several timeouts...");
                        restartOCTI();
                    }
                }
                else
                {
                    log.Error("WebException reading Commands", webex);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error reading Commands from WS", ex);
            }
            return retval;
        }

        /// <summary>
        /// Serializes obj to JSON and sends it in the obj query value. Returns true once any reply
        /// arrives, whatever it contains (the reply is only logged), and false on any exception.
        /// </summary>
        public static bool updateStatus(OpenCTIObject obj, string url, string user, int timeoutInMS)
        {
            bool retval = false;
            log.Debug("Updating Status at " + url + " for " + user + "...");
            obj.logMe("");
            try
            {
                JavaScriptSerializer jsser = new JavaScriptSerializer();
                jsser.RegisterConverters(new JavaScriptConverter[] { new OpenCTIObjectConverter() });
                // Each + becomes the text %2B, and urlenc then encodes the whole JSON, including
                // that %.
                string jsonObject = jsser.Serialize(obj).Replace("+", "%2B");
                log.Debug("Updating Status: " + jsonObject);

                WebRequest request =
                    WebRequest.Create(fitURL(url) + "UpdateStatus?participantId=" + urlenc(user) + "&obj=" + urlenc(jsonObject) + "&version=1.0");

                addProxyIfNec(request, "Updating Status");

                request.Method = "GET";
                request.Timeout = timeoutInMS;
                string response;
                using (var reader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    response = reader.ReadToEnd();
                    log.Debug("Updating Status returns: " + response);
                }
                retval = true;
                countTimeouts = 0;
            }
            catch (WebException webex)
            {
                if (webex.Status == WebExceptionStatus.Timeout)
                {
                    if (countTimeouts >= 0) countTimeouts++;
                    log.Error("Timeout " + countTimeouts + " at updating status", webex);
                    if (countTimeouts >= NOOFTIMEOUTSBEFORERESTART)
                    {
                        countTimeouts = 0;
                        log.Info("Restarting OCTI due to several timeouts...");
                        restartOCTI();
                    }
                }
                else
                {
                    log.Error("WebException updating Status", webex);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error updating Status on WS", ex);
            }
            return retval;
        }

        /// <summary>
        /// Does nothing when no proxy URL is stored. With a user name set, the stored user and
        /// password go into a NetworkCredential; otherwise the proxy is used without credentials.
        /// fct2log only labels the log line.
        /// </summary>
        private static void addProxyIfNec(WebRequest request, string fct2log)
        {
            if (!String.IsNullOrEmpty(proxyurl))
            {
                // Proxy handling
                var proxy = new WebProxy(proxyurl); // Adress of the poxy server

                if (!String.IsNullOrEmpty(proxyuser))
                {
                    proxy.Credentials = new NetworkCredential(proxyuser, proxypassword); // login, password
                    log.Debug(String.Format("{2} request uses proxy {0} for user {1}.", proxyurl, proxyuser, fct2log));
                }
                else
                {
                    log.Debug(String.Format("{1} request uses proxy {0} without credentials.", proxyurl, fct2log));
                }
                request.Proxy = proxy; // Add the proxy server in the request
            }
        }

        /// <summary>
        /// Like updateStatus, but sends the call without replacing +, and returns true once any
        /// reply arrives.
        /// </summary>
        public static bool updateCallHistory(OpenCTIObject_Call call, string url, string user, int timeoutInMS)
        {
            bool retval = false;
            log.Debug("Updating CallHistory at " + url + " for " + user + ". Adding call " + call.SmallInfo() + "...");
            try
            {
                JavaScriptSerializer jsser = new JavaScriptSerializer();
                jsser.RegisterConverters(new JavaScriptConverter[] { new OpenCTIObjectConverter() });
                string jsonObject = jsser.Serialize(call);
                WebRequest request =
                    WebRequest.Create(fitURL(url) + "UpdateCallHistory?participantId=" + urlenc(user) + "&obj=" + urlenc(jsonObject) + "&version=1.0");

                addProxyIfNec(request, "Updating CallHistory");

                request.Method = "GET";
                request.Timeout = timeoutInMS;
                string response;
                using (var reader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    response = reader.ReadToEnd();
                    log.Debug("Updating CallHistory returns: " + response);
                }
                retval = true;
                countTimeouts = 0;
            }
            catch (WebException webex)
            {
                if (webex.Status == WebExceptionStatus.Timeout)
                {
                    if (countTimeouts >= 0) countTimeouts++;
                    log.Error("Timeout " + countTimeouts + " at updating CallHistory", webex);
                    if (countTimeouts >= NOOFTIMEOUTSBEFORERESTART)
                    {
                        countTimeouts = 0;
                        log.Info("Restarting OCTI due to several timeouts...");
                        restartOCTI();
                    }
                }
                else
                {
                    log.Error("WebException updating CallHistory", webex);
                }
            }
            catch (Exception ex)
            {
                log.Error("Error updating CallHistory on WS", ex);
            }
            return retval;
        }

        /// <summary>
        /// Returns true for a null or empty string, or for one that starts exactly with { "result":
        /// false with this exact spacing. In that case errmsg gets the rest without its final
        /// character, leading comma and surrounding spaces. Returns false for anything else,
        /// including when an exception occurs.
        /// </summary>
        public static bool IsThisAnError(string s, ref string errmsg)
        {
            bool retval = false;
            errmsg = "";
            try
            {
                if (!String.IsNullOrEmpty(s))
                {
                    if (s.IndexOf("{ \"result\": false") == 0)
                    {
                        retval = true;
                        // Example: for { "result": false, "x"} the string has 23 characters and
                        // the prefix 17, so extra is 5. The Substring takes those 5 characters,
                        // which is , "x".
                        int extra = s.Length - "{ \"result\": false".Length - 1; // minus geschweifte Klammer zu
                        // With nothing between the prefix and the closing brace, extra is 0 and
                        // errmsg stays empty: for { "result": false} the length is 18, so extra is
                        // 18 - 17 - 1 = 0.
                        if (extra > 0)
                        {
                            errmsg = s.Substring("{ \"result\": false".Length, extra);
                            if (errmsg.Left(1) == ",")
                                errmsg = errmsg.Right(errmsg.Length - 1).Trim();
                            else
                                errmsg = errmsg.Trim();
                        }
                    }
                }
                else
                {
                    retval = true; //empty string
                }
            }
            catch (Exception ex)
            {
                log.Error("Error determining returning error", ex);
            }
            return retval;
        }

        /// <summary>
        /// Reads the service version as a JSON string and returns an empty string on any failure.
        /// It does not touch the timeout counter, so its timeouts are only logged by the general
        /// catch.
        /// </summary>
        public static string version(string url, int timeoutInMS, string octiversion)
        {
            string retval = "";
            log.Debug("Reading Version from " + url + "...");
            try
            {
                WebRequest request =
                    WebRequest.Create(fitURL(url) + "Version?callback=&version=" + urlenc(octiversion));

                addProxyIfNec(request, "Reading Version");

                request.Method = "GET";
                request.Timeout = timeoutInMS;
                string response;
                using (var reader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    response = reader.ReadToEnd();
                }
                response = SWBase.NET.SWUtil.getStrFrom(response, "temp(", "");
                if (!String.IsNullOrEmpty(response))
                    response = response.Left(response.Length - 2); //2 mehr: Klammer zu und Semikolon
                if (String.IsNullOrEmpty(response))
                {
                    log.Error("Reading Version from WS returns no result!");
                }
                else
                {
                    string errmsg = "";
                    if (IsThisAnError(response, ref errmsg))
                    {
                        log.Error("Reading Version from WS failed with: " + errmsg);
                    }
                    else
                    {
                        JavaScriptSerializer jsser = new JavaScriptSerializer();
                        // Deserializing to string turns a JSON string literal into its unquoted
                        // text.
                        retval = jsser.Deserialize<string>(response);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error reading  Version from WS", ex);
            }
            return retval;
        }

        /// <summary>
        /// Asks SwitchWS, through the GtAdU call, for the service URL of user, and returns it or an
        /// empty string on failure. It does not use the timeout counter either.
        /// </summary>
        public static string getWSURL(string url, string user, int timeoutInMS, string octiversion)
        {
            string retval = "";
            log.Debug("Reading WS URL from SwitchWS " + url + " for " + user + "...");
            try
            {
                WebRequest request =
                    WebRequest.Create(fitURL(url) + "GtAdU?participantId=" + urlenc(user)+ "&version=" + urlenc(octiversion));

                addProxyIfNec(request, "Reading WS URL");

                request.Method = "GET";
                request.Timeout = timeoutInMS;
                string response;
                using (var reader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    response = reader.ReadToEnd();
                }
                response = SWBase.NET.SWUtil.getStrFrom(response, "temp(", "");
                if (!String.IsNullOrEmpty(response))
                    response = response.Left(response.Length - 2); //2 mehr: Klammer zu und Semikolon
                if (String.IsNullOrEmpty(response))
                {
                    log.Error("Reading WS URL from SwitchWS returns no result!");
                }
                else if (response.ToLower() == "null")
                {
                    // A reply of null in any letter case is taken to mean the user is unknown, and
                    // an empty string is returned.
                    log.Error("User " + user + " seems not to be registered on SwitchWS yet.");
                }
                else
                {
                    string errmsg = "";
                    if (IsThisAnError(response, ref errmsg))
                    {
                        log.Error("Reading WS URL from SwitchWS failed with: " + errmsg);
                    }
                    else
                    {
                        JavaScriptSerializer jsser = new JavaScriptSerializer();
                        retval = jsser.Deserialize<string>(response);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Error reading  WS URL from SwitchWS", ex);
            }
            return retval;
        }

        /// <summary>
        /// Starts DALRIVIKTerminate.exe from the folder above this assembly with /restartocti. Failure
        /// to start it is only logged.
        /// </summary>
        public static void restartOCTI()
        {
            try
            {
                // Process.Start returns without waiting, so the calling request method goes on and
                // returns its failure value.
                Process.Start(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "../DALRIVIKTerminate.exe"), "/restartocti");
            }
            catch (Exception ex)
            {
                log.Error("Error initiating OCTI restart", ex);
            }
        }

        /// <summary>
        /// HttpUtility.UrlEncode encodes spaces as + and reserved characters as %XX, so each value
        /// stays a single query parameter.
        /// </summary>
        public static string urlenc(string s)
        {
            return HttpUtility.UrlEncode(s);
        }

        /// <summary>
        /// Trims surrounding whitespace and appends a slash when one is missing, so a method name
        /// can follow directly. For example, "abc" gives "abc/" and "abc/ " gives "abc/". A null
        /// url throws, and the callers catch that.
        /// </summary>
        public static string fitURL(string url)
        {
            string retval = url.Trim();
            if (!retval.EndsWith("/"))
                retval += "/";
            return retval;
        }
    }
}
