/*
 * Reads and writes one piece of per-token data held by the ACS service, keyed by token code and
 * data key. Get sends both keys and this system's code as request headers on a GET and returns the
 * CredentialData the service sends back. Set posts a CredentialData body built from the same three
 * values plus the data, and also sends the token code as a header. Both block on each HTTP step
 * and need a non-blank token code and data key. On any failure they return null or false, after
 * either logging the error or copying the service's messages and bug codes into param.
 */
using Renvelio.Core;
using Renvelio.Token.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Renvelio.Token.ResourceSystem.AcsApi
{
    internal class AcsCredentialData
    {
        /// <summary>
        /// Returns null when either key is blank or the HTTP status is not a success. The exception
        /// thrown in that second case is logged below. It also returns null when the service's
        /// result is unsuccessful or carries no data.
        /// </summary>
        internal static CredentialData Get(string tokenCode, string dataKey, CommonParam param)
        {
            CredentialData result = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(tokenCode) && !string.IsNullOrWhiteSpace(dataKey))
                {
                    using (HttpClient httpClient = new HttpClient())
                    {
                        httpClient.BaseAddress = new Uri(Constants.ACS_BASE_URI);
                        httpClient.DefaultRequestHeaders.Accept.Clear();
                        httpClient.Timeout = new TimeSpan(0, 0, Constants.TIME_OUT);
                        // The identifying values go in headers, not the query string, so the
                        // request URI stays fixed.
                        httpClient.DefaultRequestHeaders.Add("TokenCode", tokenCode);
                        httpClient.DefaultRequestHeaders.Add("ResourceSystemCode", Constants.RESOURCE_SYSTEM_CODE);
                        httpClient.DefaultRequestHeaders.Add("DataKey", dataKey);

                        // Blocking on Result makes this method synchronous.
                        HttpResponseMessage response = httpClient.GetAsync(Constants.GET_CREDENTIAL_DATA_URI).Result;
                        Renvelio.Common.Logging.LogSystem.Debug(String.Format("Request URI: {0}{1}", Constants.ACS_BASE_URI, Constants.GET_CREDENTIAL_DATA_URI));

                        if (response.IsSuccessStatusCode)
                        {
                            string data = response.Content.ReadAsStringAsync().Result;
                            // Only the length of the response is logged, not the data itself.
                            Renvelio.Common.Logging.LogSystem.Debug(String.Format("Response data length: {0}", data != null ? data.Length : 0));

                            var apiResultTranferData = JsonConvert.DeserializeObject<ApiResultObject<CredentialData>>(data);
                            if (apiResultTranferData != null && apiResultTranferData.Data != null && apiResultTranferData.Success)
                            {
                                result = apiResultTranferData.Data;
                            }
                            else
                            {
                                // Errors reported by the service are appended to the caller's
                                // lists, so several calls can collect messages in one param.
                                if (apiResultTranferData.Param != null && apiResultTranferData.Param.Messages != null && apiResultTranferData.Param.Messages.Count > 0)
                                    param.Messages.AddRange(apiResultTranferData.Param.Messages);

                                if (apiResultTranferData.Param != null && apiResultTranferData.Param.BugCodes != null && apiResultTranferData.Param.BugCodes.Count > 0)
                                    param.BugCodes.AddRange(apiResultTranferData.Param.BugCodes);
                            }
                        }
                        else
                        {
                            // Logged by the catch below. The status enum's hash code is its
                            // numeric value, e.g. 500.
                            throw new Exception(String.Format("Loi khi goi API: {0}{1}. StatusCode: {2}", Constants.ACS_BASE_URI, Constants.GET_CREDENTIAL_DATA_URI, response.StatusCode.GetHashCode()));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Renvelio.Common.Logging.LogSystem.Error(ex);
            }
            return result;
        }

        /// <summary>
        /// Returns the service's own success flag. It returns false when a key is blank, the HTTP
        /// call fails, or the service marks the result unsuccessful. A null data value is still
        /// sent.
        /// </summary>
        internal static bool Set(string tokenCode, string dataKey, string data, CommonParam param)
        {
            bool result = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(tokenCode) && !string.IsNullOrWhiteSpace(dataKey))
                {
                    using (HttpClient httpClient = new HttpClient())
                    {
                        httpClient.BaseAddress = new Uri(Constants.ACS_BASE_URI);
                        httpClient.DefaultRequestHeaders.Accept.Clear();
                        httpClient.Timeout = new TimeSpan(0, 0, Constants.TIME_OUT);
                        httpClient.DefaultRequestHeaders.Add("TokenCode", tokenCode);

                        // The body carries the resource system code, token code, key and value
                        // together. Only the token code is also repeated as a header.
                        CredentialData credentialData = new CredentialData(Constants.RESOURCE_SYSTEM_CODE, tokenCode, dataKey, data);

                        var response = httpClient.PostAsJsonAsync(Constants.SET_CREDENTIAL_DATA_URI, credentialData).Result;
                        Renvelio.Common.Logging.LogSystem.Debug(String.Format("Request URI: {0}{1}", Constants.ACS_BASE_URI, Constants.SET_CREDENTIAL_DATA_URI));

                        if (response.IsSuccessStatusCode)
                        {
                            string dataResponse = response.Content.ReadAsStringAsync().Result;
                            // Unlike Get, the full response text is logged here.
                            Renvelio.Common.Logging.LogSystem.Debug(String.Format("Response data: {0}", dataResponse));

                            var apiResultTranferData = JsonConvert.DeserializeObject<ApiResultObject<bool>>(dataResponse);
                            if (apiResultTranferData != null && apiResultTranferData.Success)
                            {
                                result = apiResultTranferData.Data;
                            }
                            else
                            {
                                if (apiResultTranferData.Param != null && apiResultTranferData.Param.Messages != null && apiResultTranferData.Param.Messages.Count > 0)
                                    param.Messages.AddRange(apiResultTranferData.Param.Messages);

                                if (apiResultTranferData.Param != null && apiResultTranferData.Param.BugCodes != null && apiResultTranferData.Param.BugCodes.Count > 0)
                                    param.BugCodes.AddRange(apiResultTranferData.Param.BugCodes);
                            }
                        }
                        else
                        {
                            throw new Exception(String.Format("Loi khi goi API: {0}{1}. StatusCode: {2}", Constants.ACS_BASE_URI, Constants.SET_CREDENTIAL_DATA_URI, response.StatusCode.GetHashCode()));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Renvelio.Common.Logging.LogSystem.Error(ex);
            }
            return result;
        }
    }
}
