/*
 * Talks to a device's HTTP firmware API by running curl.exe as a child process and parsing the
 * JSON it prints. The three request builders assemble a curl argument string with a timeout,
 * digest credentials, a proxy bypass, keep-alive headers and the URL, then hand it to
 * CallCurlCommandAsync, whose task yields curl's exit code and standard output. Callers then pass
 * that output to ParseJson or ParseJsonFirmwareVersion. These read the "result" flag and the
 * "response" object and turn failures into exceptions: AuthenticationException for the
 * unauthorized code (and, when reading the version, the forbidden code), and
 * DeviceNotReadyException for anything that can't be read.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace IPHornV2Updater
{
    class RemoteAPI
    {
        /// <summary>
        /// Error codes the device puts in response.code; only ERROR_UNAUTHORIZED and
        /// ERROR_FORBIDDEN are checked in this class.
        /// </summary>
        const int ERROR_OK = 0;
        const int ERROR_INVALID_PARAMETER = 1;
        const int ERROR_MISSING_PARAMETER = 2;
        const int ERROR_UNAUTHORIZED = 3;
        const int ERROR_FORBIDDEN = 4;
        const int ERROR_NOT_FOUND = 5;
        const int ERROR_METHOD_NOT_ALLOWED = 6;
        const int ERROR_INTERNAL_ERROR = 7;
        const int ERROR_NOT_IMPLELEMENTED = 8;
        const int ERROR_UNAVAILABLE = 9;
        const int ERROR_REQ_TIMEOUT = 10;

        /// <summary>
        /// Returns the device's result flag. A false result with code 3 throws
        /// AuthenticationException, and any other false result is returned as false. For the sample
        /// above the call throws.
        /// </summary>
        public static bool ParseJson(string jsonString)
        {
            //  e.g.
            //  {
            //	    "result": false,
            //	    "response": {
            //		    "code": 3
            //	}
            //}

            try
            {
                JObject json = JObject.Parse(jsonString);
                JToken result = json["result"];
                JToken response = json["response"];
                bool blnResult = result.Value<bool>();

                if (blnResult == false)
                {
                    int code = response["code"].Value<int>();
                    if (code == ERROR_UNAUTHORIZED)
                    {
                        throw new AuthenticationException();
                    }
                }
                return blnResult;
            }
            catch (AuthenticationException)
            {
                // Rethrown here so the catch-all below does not turn it into
                // DeviceNotReadyException.
                throw;
            }
            catch
            {
                // Malformed JSON, a missing "result", "response" or "code", or a value that won't
                // convert all end up here.
                throw new DeviceNotReadyException();
            }
        }

        public static string ParseJsonFirmwareVersion(string jsonString)
        {
            //  e.g.
            //  {
	        //  "result": true,
	        //  "response": {
		    //  "code": 0,
		    //  "version": "v2.1.0"
	        //  }
            //  }

            try
            {
                JObject json = JObject.Parse(jsonString);
                JToken result = json["result"];
                JToken response = json["response"];
                bool blnResult = result.Value<bool>();

                if (blnResult == false)
                {
                    int code = response["code"].Value<int>();
                    if (code == ERROR_UNAUTHORIZED || code == ERROR_FORBIDDEN)
                    {
                        throw new AuthenticationException();
                    }
                }
                // Also reached when the result is false with a code other than 3 or 4; then a
                // missing "version" throws and is reported as DeviceNotReadyException. The sample
                // above returns "v2.1.0".
                return response["version"].Value<string>();
            }
            catch (AuthenticationException)
            {
                throw;
            }
            catch
            {
                throw new DeviceNotReadyException();
            }
        }

        /// <summary>
        /// Caps the whole of each curl run, in seconds, at MaxTimeInSec.TimeoutRemoteAPI; the
        /// string is built once, when the class is first used.
        /// </summary>
        static readonly string optTimeout = string.Format("--max-time {0}", MaxTimeInSec.TimeoutRemoteAPI );

        /// <summary>
        /// Prepares text to sit inside a double-quoted Windows command-line argument. Each quote
        /// gets a backslash, and any backslashes right before it are doubled so they stay literal.
        /// Trailing backslashes are doubled so they don't escape the closing quote. Example: a\"b
        /// becomes a\\\"b, which the child reads back as a\"b; pass\ becomes pass\\.
        /// </summary>
        static string EscapeQuotedArgument(string value)
        {
            value = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            return Regex.Replace(value, @"(\\+)$", @"$1$1");
        }

        public static string GetDigestAuthParam(string user, string pass)
        {
            // curl takes the pair as "user:pass"; the whole pair is escaped, so a quote or
            // backslash in the password stays part of the argument.
            string strAuth = $"--digest  --user \"{EscapeQuotedArgument($"{user}:{pass}")}\"";
            return strAuth;        
        }

        //  http://xxx.xxx.xxx.xxx:xxx/api/v1/firmware/version
        public static Task<(int exitCode, string result)> GetFirmwareVersionAsync(string ipaddress, string httpport, string user, string pass)
        {
            string strAuth = GetDigestAuthParam(user, pass);
            // Bypasses any configured proxy for the device host only.
            string noProxy = $"--noproxy {ipaddress}";
            string url = $"http://{ipaddress}:{httpport}/api/v1/firmware/version";
            string connect  = "-H \"Connection: keep-alive\"";
            string keepalive = "-H \"Keep-Alive: timeout=500, max=100\"";
            string arguments = $"-X GET {optTimeout} {strAuth} {noProxy} {connect} {keepalive} \"{url}\"";
            return CallCurlCommandAsync(arguments);
        }

        //  http://xxx.xxx.xxx.xxx:xxx/api/v1/firmware/upload
        public static Task<(int exitCode, string result)> UploadFirmwareAsync(string fileName, string ipaddress, string httpport, string user, string pass)
        {
            string strAuth = GetDigestAuthParam(user, pass);
            // Unlike the other two requests, the upload bypasses proxies for every host.
            string noProxy = "--noproxy \"*\"" ;
            string url = $"http://{ipaddress}:{httpport}/api/v1/firmware/upload";
            string connect = "-H \"Connection: keep-alive\"";
            string keepalive = "-H \"Keep-Alive: timeout=500, max=100\"";
            string contentType = "-H \"Content-Type:application/octet-stream\"";
            // The @ prefix makes curl send the named file's bytes unchanged as the request body.
            string binData  = $"--data-binary \"@{fileName}\"";
            string arguments = $" {strAuth} -X POST {optTimeout} {noProxy} {connect} {keepalive} {contentType} {binData} \"{url}\"";

            return CallCurlCommandAsync(arguments);
        }


        //  http://xxx.xxx.xxx.xxx:xxx/api/v1/firmware/update
        public static Task<(int exitCode, string result)> UpdateFirmwareAsync(string ipaddress, string httpport, string user, string pass)
        {
            string strAuth = GetDigestAuthParam(user, pass);
            string noProxy = $"--noproxy {ipaddress}";
            string url = $"http://{ipaddress}:{httpport}/api/v1/firmware/update";
            string connect = "-H \"Connection: keep-alive\"";
            string keepalive = "-H \"Keep-Alive: timeout=500, max=100\"";
            string arguments = $"-X GET {optTimeout} {strAuth} {noProxy} {connect} {keepalive} \"{url}\"";

            return CallCurlCommandAsync(arguments);
        }

        /// <summary>
        /// Runs curl and completes the returned task from the Exited event with the exit code and
        /// all of standard output. A non-zero exit code is passed back, not thrown, while a failure
        /// to start curl throws from this call.
        /// </summary>
        static Task<(int exitCode, string result)> CallCurlCommandAsync(string arguments)
        {
            var tcs = new TaskCompletionSource<(int exitCode, string result)>();

            // EnableRaisingEvents must be true, or Exited never fires and the task never
            // completes.
            var process = new Process()
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "curl.exe",          //  Trusted to use exec() with the system PATH.
                    Arguments = arguments,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true,
                },

                EnableRaisingEvents = true
            };

            process.Exited += (sender, args) =>
            {
                string strResult = process.StandardOutput.ReadToEnd();
                var ret = (exitCode: process.ExitCode, result: strResult);
                tcs.SetResult(ret);
                // Disposed only after the output and the exit code have been read.
                process.Dispose();
            };

            process.Start();

            return tcs.Task;
        }
    }
}
