/*
 * Posts to the web API at CommonVariables.msWebAPIURL under /api/npu/. WebAPIMethod_V2 sends a
 * JSON body with an encrypted per-call header and returns the response text, or the literal ERROR
 * after logging a failure. UploadLogFileAsync sends a zip with form fields as multipart data and
 * returns whether the server answered with success.
 */
using System;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace MelnoNo
{
    class WebAPICall
    {
        /// <summary>
        /// Failures never throw, so callers must check for the string ERROR. The retry test matches
        /// UpdateJobStatus with exact case and recurses with fiRetry plus one. For example,
        /// attempts at fiRetry 0, 1, 2 and 3 all failing give ERROR, four tries in all.
        /// </summary>
        public async static Task<string> WebAPIMethod_V2(string fsAPIMethodName, string jsonData, int userID, int PUMLogID = 0, int fiRetry = 0)
        {
            try
            {
                var contentType = new MediaTypeWithQualityHeaderValue("application/json");
                string api = "/api/npu/" + fsAPIMethodName;

                var _httpClientObj = new HttpClient();
                _httpClientObj.BaseAddress = new Uri(CommonVariables.msWebAPIURL);
                _httpClientObj.DefaultRequestHeaders.Accept.Add(contentType);

                // The header value is the user ID, a fixed marker and the local time in the
                // current culture's format, encrypted together, so it differs on every call.
                string lsEncriptionKey = userID.ToString() + "|NPV9|" + DateTime.Now.ToString();
                _httpClientObj.DefaultRequestHeaders.Add("x0gOQQsiHIt66u36fgQe", WebEncriptDecript.Encrypt(lsEncriptionKey));

                // validate is compared lower-cased, so its body never reaches the activity log,
                // and the error log below shows [hidden] in its place.
                if (fsAPIMethodName.ToLower() != "validate" && CommonVariables.moNPUSettings.userSettings.EnableDebugMode)
                    CommonFunction.Activity_Log((PUMLogID > 0 ? "PUMLogID[" + PUMLogID.ToString() + "] " : "") + "WebAPIMethod_V2 >> [" + fsAPIMethodName + "]:" + jsonData);


                var contentData = new StringContent(jsonData, Encoding.UTF8, "application/json");
                var response = _httpClientObj.PostAsync(api, contentData).Result;
                // A non-success status throws here, which sends control to the catch and its retry
                // logic.
                response.EnsureSuccessStatusCode();
                var jsonResult = await response.Content.ReadAsStringAsync();

                return jsonResult;

            }
            catch (Exception ex)
            {
                CommonFunction.CreateErrorLog((PUMLogID > 0 ? "PUMLogID[" + PUMLogID.ToString() + "] " : "") + "WebAPIMethod_V2()", ex.StackTrace,
                    ex.ToString() + "\r\n -fsAPIMethodName: " + fsAPIMethodName + "\r\n -jsonData: " + (fsAPIMethodName.ToLower() != "validate" ? jsonData : "[hidden]"), CommonFunction.ErrorCase.WebAPIConnectionFailed);

                // A status report is tried three more times, two seconds apart, then given up.
                if(fsAPIMethodName == "UpdateJobStatus" && fiRetry < 3)
                {
                    await Task.Delay(2000);
                    return await WebAPIMethod_V2(fsAPIMethodName, jsonData, userID, PUMLogID, fiRetry + 1);
                }
                else
                    return "ERROR";
            }


        }

        /// <summary>
        /// Adds messageBody, username and machineName as named text parts, and the zip under the
        /// part name file with its own file name. It returns false on a non-success status or on
        /// any exception, such as a missing zip, which is logged.
        /// </summary>
        public async static System.Threading.Tasks.Task<bool> UploadLogFileAsync(string zipFilePath, string username, string machineName, string messageBody)
        {
            try
            {
                string api = "/api/npu/submitLog";

                var _httpClientObj = new HttpClient();
                _httpClientObj.BaseAddress = new Uri(CommonVariables.msWebAPIURL);

                using (var form = new MultipartFormDataContent())
                {
                    // Add the message body as string content
                    form.Add(new StringContent(messageBody), "messageBody");
                    form.Add(new StringContent(username), "username");
                    form.Add(new StringContent(machineName), "machineName");

                    // Attach the zip file
                    using (var fileStream = new FileStream(zipFilePath, FileMode.Open, FileAccess.Read))
                    {
                        var fileContent = new StreamContent(fileStream);
                        fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/zip");
                        form.Add(fileContent, "file", Path.GetFileName(zipFilePath));

                        // Making POST request
                        var response = await _httpClientObj.PostAsync(api, form);

                        if (response.IsSuccessStatusCode)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                CommonFunction.CreateErrorLog("UploadLogFileAsync()", ex.StackTrace,
                    ex.ToString() + "\r\n -zipFilePath: " + zipFilePath, CommonFunction.ErrorCase.General);

                return false;
            }


        }


    }

}
