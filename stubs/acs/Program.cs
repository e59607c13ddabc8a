// Stand-in for the access-control service (ACS), the sign-in service that part 003 asks. It is
// not that service: it answers only the two calls the project makes, from the tokens in a data
// file (tokens.json beside this file), on 127.0.0.1 at the port given as its first argument.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Renvelio.Core;
using Renvelio.Token.Core;

namespace Renvelio.Acs.Stub
{
    class Program
    {
        static void Main(string[] args)
        {
            List<TokenData> tokens = JsonConvert.DeserializeObject<List<TokenData>>(File.ReadAllText(args[1]));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("ACS stand-in on http://127.0.0.1:" + args[0] + "/ with " + tokens.Count + " tokens");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                object answer = null;
                switch (request.Url.Segments.Last())
                {
                    case "GetAuthenticatedByAddress":
                        answer = GetAuthenticatedByAddress(tokens, request.Headers["TokenCode"], request.Headers["Address"]);
                        break;
                    case "SetCredentialAccessTime":
                        using (StreamReader reader = new StreamReader(request.InputStream))
                        {
                            answer = SetCredentialAccessTime(tokens, JsonConvert.DeserializeObject<List<TokenData>>(reader.ReadToEnd()));
                        }
                        break;
                    default:
                        context.Response.StatusCode = 404;
                        break;
                }
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// The token's data, with this call as its last access, when it is known, has not expired,
        /// and was issued to this address (or to none); else Success false with the reason.
        /// </summary>
        static ApiResultObject<TokenData> GetAuthenticatedByAddress(List<TokenData> tokens, string tokenCode, string address)
        {
            ApiResultObject<TokenData> result = new ApiResultObject<TokenData> { Param = new CommonParam() };
            TokenData token = tokens.FirstOrDefault(o => o.TokenCode == tokenCode);
            if (token == null)
                result.Param.Messages.Add("Token khong ton tai");
            else if (token.ExpireTime < DateTime.Now)
                result.Param.Messages.Add("Token het han");
            else if (!String.IsNullOrEmpty(token.LoginAddress) && token.LoginAddress != address)
                result.Param.Messages.Add("Token khong duoc cap cho dia chi " + address);
            else
            {
                token.LastAccessTime = DateTime.Now;
                result.Data = token;
                result.Success = true;
            }
            Console.WriteLine("GetAuthenticatedByAddress " + tokenCode + " " + address + " " + result.Success);
            return result;
        }

        /// <summary>
        /// Records the last access time of each known token and prints one line for each.
        /// </summary>
        static ApiResultObject<bool> SetCredentialAccessTime(List<TokenData> tokens, List<TokenData> accessed)
        {
            foreach (TokenData item in accessed)
            {
                TokenData token = tokens.FirstOrDefault(o => o.TokenCode == item.TokenCode);
                if (token != null)
                    token.LastAccessTime = item.LastAccessTime;
                Console.WriteLine("SetCredentialAccessTime " + item.TokenCode + " " + item.LastAccessTime + (token != null ? "" : " (unknown)"));
            }
            return new ApiResultObject<bool> { Data = true, Success = true, Param = new CommonParam() };
        }
    }
}
