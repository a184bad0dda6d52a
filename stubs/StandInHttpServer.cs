// The HTTP side shared by the stand-in servers (GoogleServer, GraphServer, OneRosterServer, PowerSchoolServer):
// the data file, the request loop on 127.0.0.1, query strings, and the client-credentials token of a data file's client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

internal static class StandInHttpServer
{
    /// <summary>The data file of "PORT DATAFILE", or null after the usage is printed.</summary>
    public static JObject Load(string[] args, string sExe)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: " + sExe + " PORT DATAFILE");
            return null;
        }
        return JObject.Parse(File.ReadAllText(args[1]));
    }

    /// <summary>
    /// Answers one request at a time on 127.0.0.1:PORT with fnAnswer's status and JSON body, logging each; a request that
    /// throws gets 500 with fnFailure's body for its message.
    /// </summary>
    public static void Serve(string sPort, Func<HttpListenerContext, Tuple<int, string>> fnAnswer, Func<string, string> fnFailure)
    {
        string sPrefix = "http://127.0.0.1:" + sPort + "/";
        var oListener = new HttpListener();
        oListener.Prefixes.Add(sPrefix);
        oListener.Start();
        Console.WriteLine("listening on " + sPrefix);
        while (true)
        {
            HttpListenerContext oContext = oListener.GetContext();
            Tuple<int, string> oAnswer;
            try
            {
                oAnswer = fnAnswer(oContext);
            }
            catch (Exception oEx)
            {
                oAnswer = Tuple.Create(500, fnFailure(oEx.Message));
            }
            Console.WriteLine(oContext.Request.HttpMethod + " " + oContext.Request.RawUrl + " -> " + oAnswer.Item1);
            byte[] aBytes = Encoding.UTF8.GetBytes(oAnswer.Item2);
            oContext.Response.StatusCode = oAnswer.Item1;
            oContext.Response.ContentType = "application/json; charset=utf-8";
            oContext.Response.OutputStream.Write(aBytes, 0, aBytes.Length);
            oContext.Response.Close();
        }
    }

    /// <summary>Splits "a=1&amp;q=x==A" at the first "=" of each pair (q values may hold "==").</summary>
    public static Dictionary<string, string> ParseQuery(string sQuery)
    {
        var oResult = new Dictionary<string, string>();
        foreach (string sPair in sQuery.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int nAt = sPair.IndexOf('=');
            oResult[WebUtility.UrlDecode(nAt < 0 ? sPair : sPair.Substring(0, nAt))] = nAt < 0 ? "" : WebUtility.UrlDecode(sPair.Substring(nAt + 1));
        }
        return oResult;
    }

    /// <summary>
    /// Client-credentials grant: HTTP Basic with the data file's client_id and client_secret; the random token it issues
    /// is added to aTokens.
    /// </summary>
    public static int IssueToken(HttpListenerRequest oRequest, JObject oData, HashSet<string> aTokens, string sTokenType, out string sBody)
    {
        string sGrant;
        ParseQuery(new StreamReader(oRequest.InputStream, Encoding.UTF8).ReadToEnd()).TryGetValue("grant_type", out sGrant);
        string sExpected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes((string)oData["client_id"] + ":" + (string)oData["client_secret"]));
        if (oRequest.Headers["Authorization"] != sExpected)
        {
            sBody = "{\"error\":\"invalid_client\"}";
            return 401;
        }
        if (sGrant != "client_credentials")
        {
            sBody = "{\"error\":\"unsupported_grant_type\"}";
            return 400;
        }
        byte[] aRandom = new byte[24];
        using (var oRng = new RNGCryptoServiceProvider())
        {
            oRng.GetBytes(aRandom);
        }
        string sToken = BitConverter.ToString(aRandom).Replace("-", "").ToLowerInvariant();
        aTokens.Add(sToken);
        sBody = new JObject { ["access_token"] = sToken, ["token_type"] = sTokenType, ["expires_in"] = "3600" }.ToString();
        return 200;
    }

    /// <summary>True when the request's bearer token is one of aTokens.</summary>
    public static bool HasIssuedToken(HttpListenerRequest oRequest, HashSet<string> aTokens)
    {
        string sAuth = oRequest.Headers["Authorization"] ?? "";
        return sAuth.StartsWith("Bearer ") && aTokens.Contains(sAuth.Substring(7));
    }
}
