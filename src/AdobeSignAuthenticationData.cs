/*
 * Plain shapes for Newtonsoft.Json: AuthenticationData holds a typed configuration name and a list
 * of named outputs, each wrapping a data type and text token; AdobeAccessPoints holds API and web
 * endpoints.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace AdobeSignVaultApp
{
  public class AdobeAccessPoints
  {
    public string api_access_point { get; set; }
    public string web_access_point { get; set; }
  }
  /// <summary>
  /// Inside this namespace, the name Type resolves to this class rather than System.Type.
  /// </summary>
  public class Type
  {
    public string name { get; set; }
    public int version { get; set; }
  }

  public class TokenValue
  {
    public string text { get; set; }
  }

  public class Value
  {
    public string dataType { get; set; }
    [JsonProperty("value")]
    public TokenValue value { get; set; }
  }

  public class Output
  {
    public string name { get; set; }
    public Value value { get; set; }
  }

  public class AuthenticationData
  {
    public Type __type { get; set; }
    public string configurationName { get; set; }
    public IList<Output> output { get; set; }
  }
}
