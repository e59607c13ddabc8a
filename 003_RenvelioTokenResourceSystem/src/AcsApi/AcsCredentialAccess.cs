/*
 * Sends a batch of token data to the ACS service in one JSON POST and returns the boolean the
 * service reports. Transport failures and non-success HTTP statuses are logged and give false. If
 * the service marks its response as unsuccessful, the result is also false and the service's
 * messages and bug codes are copied into the caller's CommonParam.
 */
using Renvelio.Core;
using Renvelio.Token.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Renvelio.Token.ResourceSystem.AcsApi
{
    internal class AcsCredentialAccess
    {
        internal static async Task<bool> Set(List<TokenData> tokenAccess, CommonParam param)
        {
            bool result = false;
            try
            {
                // A null or empty list sends no request and returns false.
                if (tokenAccess != null && tokenAccess.Count > 0)
                {
                    using (HttpClient httpClient = new HttpClient())
                    {
                        httpClient.BaseAddress = new Uri(Constants.ACS_BASE_URI);
                        httpClient.DefaultRequestHeaders.Accept.Clear();
                        // Constants.TIME_OUT is read as whole seconds.
                        httpClient.Timeout = new TimeSpan(0, 0, Constants.TIME_OUT);
                        // The POST is awaited without resuming on the captured context. The
                        // response body is then read by blocking on Result.
                        var response = await httpClient.PostAsJsonAsync(Constants.SET_CREDENTIAL_ACCESS_URI, tokenAccess).ConfigureAwait(false);
                        Renvelio.Common.Logging.LogSystem.Debug(String.Format("Request URI: {0}{1}", Constants.ACS_BASE_URI, Constants.SET_CREDENTIAL_ACCESS_URI) + "tokenAccess.Count = " + tokenAccess.Count);

                        if (response.IsSuccessStatusCode)
                        {
                            string dataResponse = response.Content.ReadAsStringAsync().Result;
                            Renvelio.Common.Logging.LogSystem.Debug(String.Format("Response data: {0}", dataResponse));

                            var apiResultTranferData = JsonConvert.DeserializeObject<ApiResultObject<bool>>(dataResponse);
                            if (apiResultTranferData != null && apiResultTranferData.Success)
                            {
                                // On success this returns the service's own Data flag, so a
                                // successful call can still return false.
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
                            // Thrown only to reach the catch below, which logs it. GetHashCode on
                            // the status enum gives its numeric value, e.g. 404.
                            throw new Exception(String.Format("Loi khi goi API: {0}{1}. StatusCode: {2}", Constants.ACS_BASE_URI, Constants.SET_CREDENTIAL_ACCESS_URI, response.StatusCode.GetHashCode()));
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
