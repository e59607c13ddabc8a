/*
 * Asks the ACS service whether a token code is authenticated for a given client address and
 * returns the token data it sends back. The request is a blocking GET with both values in headers.
 * Blank inputs, HTTP failures (which are logged) and unsuccessful or empty service results all
 * give null. Messages and bug codes from an unsuccessful result are added to the caller's param.
 */
using Renvelio.Core;
using Renvelio.Token.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Renvelio.Token.ResourceSystem.AcsApi
{
    internal class AcsToken
    {
        internal static TokenData GetAuthenticatedByAddress(string tokenCode, string clientAddress, CommonParam param)
        {
            TokenData result = null;
            try
            {
                // Both values are required. If either is null, empty or whitespace, no request is
                // made and null is returned.
                if (!string.IsNullOrWhiteSpace(tokenCode) && !string.IsNullOrWhiteSpace(clientAddress))
                {
                    using (HttpClient httpClient = new HttpClient())
                    {
                        httpClient.BaseAddress = new Uri(Constants.ACS_BASE_URI);
                        httpClient.DefaultRequestHeaders.Accept.Clear();
                        httpClient.Timeout = new TimeSpan(0, 0, Constants.TIME_OUT);
                        httpClient.DefaultRequestHeaders.Add("TokenCode", tokenCode);
                        // The token code and address travel only as headers, so the service URI
                        // itself carries no per-call values.
                        httpClient.DefaultRequestHeaders.Add("Address", clientAddress);

                        HttpResponseMessage response = httpClient.GetAsync(Constants.GET_AUTHENTICATED_BY_ADDRESS_URI).Result;
                        Renvelio.Common.Logging.LogSystem.Debug(String.Format("Request URI: {0}{1}", Constants.ACS_BASE_URI, Constants.GET_AUTHENTICATED_BY_ADDRESS_URI));

                        if (response.IsSuccessStatusCode)
                        {
                            string data = response.Content.ReadAsStringAsync().Result;
                            Renvelio.Common.Logging.LogSystem.Debug(String.Format("Response data length: {0}", data != null ? data.Length : 0));

                            var apiResultTranferData = JsonConvert.DeserializeObject<ApiResultObject<TokenData>>(data);
                            // A successful result without data is treated as a failure and also
                            // returns null.
                            if (apiResultTranferData != null && apiResultTranferData.Data != null && apiResultTranferData.Success)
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
                            // Thrown to the catch below, where it is logged and not passed on. The
                            // status enum's hash code is its numeric value.
                            throw new Exception(String.Format("Loi khi goi API: {0}{1}. StatusCode: {2}", Constants.ACS_BASE_URI, Constants.GET_AUTHENTICATED_BY_ADDRESS_URI, response.StatusCode.GetHashCode()));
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
