/*
 * Declares contracts for HTTP exchanges over the Crestron SIMPL# HTTP library. A client is
 * configured through write-only settings and creates a request with NewRequest. Dispatch sends
 * that request and returns a response carrying status code, headers and body. A separate handler
 * interface receives the arguments of incoming server requests.
 */
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Http;

namespace Janus.Comms
{
    internal interface ICrestronClient
    {
        string UserName { set; }
        string Password { set; }
        string UserAgent { set; }
        bool KeepAlive { set; }
        string Accept { set; }
        int Timeout { set; }
        bool TimeoutEnabled { set; }

        ICrestronClientRequest NewRequest();
        ICrestronClientResponse Dispatch(ICrestronClientRequest request);
    }

    public interface IServerRequestHandler
    {
        void HandleResponse(OnHttpRequestArgs e);
    }

    public interface ICrestronClientResponse
    {
        int     Code                { get; }
        string  FirstHeader         { get; }
        byte[]  ContentBytes        { get; }
        string  ContentString       { get; }

        /// <summary>
        /// Headers are written into a dictionary that the caller supplies and owns.
        /// </summary>
        void GetHeaders(Dictionary<string, string> outHeaders);
    }

    public interface ICrestronClientRequest
    {
        UrlParser   Url             { get; set; }
        string      RequestType     { set; }
        byte[]      ContentBytes    { set; }
        string      ContentString   { set; }
        string      ContentType     { set; }

        void SetHeaderValue(string key, string value);
    }
}
