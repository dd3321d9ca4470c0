// Stand-in for Adobe's Swagger C# client (not the real product): configuration, errors and the HTTP call every API class makes.
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using RestSharp;

namespace IO.Swagger.Client
{
    public class Configuration
    {
        public string BasePath { get; set; }
    }

    public class ApiException : Exception
    {
        public int ErrorCode { get; set; }
        public object ErrorContent { get; private set; }

        public ApiException(int errorCode, string message, object errorContent = null) : base(message)
        {
            ErrorCode = errorCode;
            ErrorContent = errorContent;
        }
    }

    /// <summary>Models use Adobe Sign REST v6's camelCase JSON names.</summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public abstract class ModelBase
    {
        public string ToJson() => JsonConvert.SerializeObject(this, ApiBase.Json);
    }

    public abstract class ApiBase
    {
        internal static readonly JsonSerializerSettings Json = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        public Configuration Configuration { get; set; }

        protected ApiBase(string basePath)
        {
            Configuration = new Configuration { BasePath = basePath };
        }

        protected static string Seg(string value) => Uri.EscapeDataString(value ?? "");

        /// <summary>
        /// The generated Swagger client throws an ApiException for a null required parameter such
        /// as authorization or an id before sending anything; this stub has no such check, so a
        /// null authorization just omits the header and Seg turns a null id into an empty path
        /// segment.
        /// </summary>
        protected IRestResponse Call(string name, Method method, string path, string authorization, string xApiUser,
            object body = null, string ifMatch = null, Action<RestRequest> setup = null)
        {
            RestClient client = new RestClient(StubHosts.Map((Configuration.BasePath ?? "").TrimEnd('/')));
            RestRequest request = new RestRequest(path, method);
            if (authorization != null) request.AddHeader("Authorization", authorization);
            if (xApiUser != null) request.AddHeader("x-api-user", xApiUser);
            if (ifMatch != null) request.AddHeader("If-Match", ifMatch);
            if (body != null) request.AddParameter("application/json", JsonConvert.SerializeObject(body, Json), ParameterType.RequestBody);
            setup?.Invoke(request);
            IRestResponse response = client.Execute(request);
            int code = (int)response.StatusCode;
            if (code == 0)
                throw new ApiException(0, $"Error calling {name}: {response.ErrorMessage}", response.ErrorMessage);
            if (code >= 400)
                throw new ApiException(code, $"Error calling {name}: {response.Content}", response.Content);
            return response;
        }

        protected T Call<T>(string name, Method method, string path, string authorization, string xApiUser,
            object body = null, string ifMatch = null, Action<RestRequest> setup = null)
        {
            return JsonConvert.DeserializeObject<T>(Call(name, method, path, authorization, xApiUser, body, ifMatch, setup).Content, Json);
        }
    }
}
