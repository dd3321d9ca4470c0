/*
 * Resolves user email addresses, keeps Adobe Acrobat Sign access tokens current and checks the JWT
 * that comes with incoming webhook requests. GetAuthorization calls GetTokens, which calls
 * RefreshTokens against the configured refresh URL when the stored tokens have expired, blocks on
 * that call and saves the new tokens through the vault application. The caller then gets a "Bearer
 * ..." value or null. ValidateRequest reads the Authorization header, fetches a signing
 * certificate through GetValidationKey, validates signature, issuer, audience and lifetime, and
 * then checks three claims against fixed values and the current configuration. The class holds no
 * fields; it changes only the token object passed in, the vault application's stored tokens and
 * the process-wide TLS setting.
 */
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MFiles.VAF.Common;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using IO.Swagger.Model;
using static MFiles.VAF.Configuration.SecurityAttribute;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json; 

namespace AdobeSignVaultApp
{
    public static class AdobeAuthorization
    {
        /// <summary>
        /// Returns the email address of the login account behind the current session, or null when
        /// the account has none. The authorization and apiAccessPoint arguments play no part in the
        /// lookup.
        /// </summary>
        public static string GetEmailForCurrentUser(EventHandlerEnvironment env, string authorization, string apiAccessPoint)
        {
            // Get information about a user.
            string returnValue = null;
            try
            {
                // The lookup first goes through the vault session of the event, using the
                // session's account name as the key.
                LoginAccount currentUser = env.Vault.LoginAccountOperations.GetLoginAccount(env.CurrentUserSessionInfo.AccountName);

                // A null account yields null instead of throwing, so the fallback below runs only
                // on an exception.
                returnValue = currentUser?.EmailAddress;
            }
            catch (Exception)
            {
                // Try to connect as administrative
                MFilesServerApplication applicationForAdministrativeTasks = new MFilesServerApplication();
                // The fallback connects to the server on the same machine over TCP endpoint 2266,
                // as the Windows account the process runs under. An exception raised here or in
                // the lookup below is not caught and reaches the caller.
                applicationForAdministrativeTasks.ConnectAdministrativeEx(AuthType: MFAuthType.MFAuthTypeLoggedOnWindowsUser, ProtocolSequence: "ncacn_ip_tcp", NetworkAddress: "localhost", Endpoint: "2266");

                LoginAccount currentUser = applicationForAdministrativeTasks.LoginAccountOperations.GetLoginAccount(env.CurrentUserSessionInfo.AccountName);
                returnValue = currentUser?.EmailAddress;

                // Disconnecting is needed because the administrative connection is opened anew on
                // each fallback.
                applicationForAdministrativeTasks.Disconnect();
            }

            return returnValue;
        }

        /// <summary>
        /// Returns the text of one property of an object version, or null. Null comes back when obj
        /// is null, when its property collection is null, when no value is found, or when the text
        /// is empty or whitespace.
        /// </summary>
        public static string GetEmailFromProperty(ObjectVersionAndProperties obj, int propertyDefId)
        {
            string returnValue;

            // Get information about a user.
            PropertyValue userEmail = null;
            if (obj != null)
            {
                PropertyValues properties = obj.Properties;
                // A missing property collection returns at once; the check for a null obj instead
                // lets the method fall through with userEmail still null.
                if (properties == null)
                {
                    return null;
                }
                properties.TryGetProperty(propertyDefId, out userEmail);
            }
           
            returnValue = userEmail != null ? userEmail.Value.GetValueAsText(false) : null;

            // Mapping empty and whitespace text to null lets callers test only for null.
            if(!string.IsNullOrWhiteSpace(returnValue))
            {
                return returnValue;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Produces the Authorization header value for Adobe calls, refreshing the tokens first if
        /// needed. For example, an access token "abc" gives "Bearer abc".
        /// </summary>
        public static string GetAuthorization(AdobeTokens adobeTokens, VaultApplication vaultApplication)
        {
            AdobeTokens validTokens = GetTokens(adobeTokens, vaultApplication);

            string returnValue = validTokens?.GetBearerToken();
            // GetBearerToken returns an empty string when there is no access token, for instance
            // after a failed refresh cleared it, and that case becomes null here.
            if (!string.IsNullOrWhiteSpace(returnValue))
            {
                return returnValue;
            }
            else
            {
                return null;
            } 
        }
        
        /// <summary>
        /// Returns the tokens to use. A non-null set that has expired and carries a refresh token
        /// is refreshed, and the result is persisted. In every other case, including null input,
        /// the object passed in is returned unchanged.
        /// </summary>
        public static AdobeTokens GetTokens(AdobeTokens adobeTokens, VaultApplication vaultApp)
        {
            try
            {
                // The refresh token must be present because RefreshTokens sends it as the only
                // credential that identifies the session.
                if (adobeTokens != null && adobeTokens.IsExpired() && !string.IsNullOrWhiteSpace(adobeTokens.refresh_token))
                {
                    // Refresh token, because the token has been expired.
                    AdobeTokens refreshedTokens =
                        RefreshTokens(
                            vaultApp.CurrentConfiguration().AdobeOEMConfiguration.PartnerModeTokenRefreshUrl, 
                            adobeTokens.refresh_token).Result;
                    // .Result above blocks the calling thread until the refresh request finishes.
                    // RefreshTokens returns null on any failure, so null here means no usable
                    // response.
                    if (refreshedTokens != null)
                    {
                        // Overwrite.
                        adobeTokens = refreshedTokens;

                        // Put new tokens also to current configuration and 
                        // save to disk.
                        vaultApp.UpdateAuthenticationTokens(adobeTokens);
                    }
                    else
                    {
                        var logger = LogManager.GetLogger(typeof(AdobeAuthorization));
                        logger?.Log(LogLevel.Error, $"Token refresh failed to non valid response.");
                       
                        // Refresh failed to some reason, cannot go normally from here.
                        if(adobeTokens.access_token != null)
                        {
                            // Clearing the access token makes GetBearerToken return an empty
                            // string, so an expired token is never handed out after a failed
                            // refresh.
                            adobeTokens.access_token = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, for example from reading the configuration, is logged, and the
                // tokens passed in are returned as they stand.
                var logger = LogManager.GetLogger(typeof(AdobeAuthorization));
                logger?.Log(LogLevel.Error, $"GetTokens failed: \n\n{ex.ToString()}");
            }

            return adobeTokens;
        }

        /// <summary>
        /// Posts a refresh request to the token handler and returns new tokens with a locally
        /// computed expiry, or null on any failure.
        /// </summary>
        public static async Task<AdobeTokens> RefreshTokens(string azureRefreshUrl, string refreshToken)
        {
            try
            {
                // ServicePointManager is process-wide, so this makes every later
                // ServicePointManager-based connection in the process use TLS 1.2, not only this
                // request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                HttpClient httpClient = new HttpClient();
                Uri uri = new Uri(azureRefreshUrl);
                var requestToRefreshToken = new HttpRequestMessage(HttpMethod.Post, uri);

                // Contactt point handler key, we need only 
                // read access, but this way we can use 1 token
                // for all of the actions in vault.
                requestToRefreshToken.Headers.Add("x-functions-key", "<token-function-key>");

                // Build up form.
                string requestBody = "refresh_token=" + refreshToken + "&client_id={Client_Id}&client_secret={Client_Secret}&grant_type=refresh_token";
               
                // The handler receives two form fields: a refresh flag ("True") and requestBody, a
                // string that already looks like form data. FormUrlEncodedContent encodes that
                // string once more as a single value.
                var keysAndValues = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("refresh", true.ToString()),
                    new KeyValuePair<string, string>("requestBody", requestBody)
                };
               
                requestToRefreshToken.Content = new FormUrlEncodedContent(keysAndValues);

                HttpResponseMessage httpResponseMessage = await httpClient.SendAsync(requestToRefreshToken);
                // The body is read before the status check so that its text can be logged when the
                // call fails.
                string jsonResponse = httpResponseMessage.Content.ReadAsStringAsync().Result;

                // Only status 200 counts as success. Any other status, including other 2xx codes,
                // or an empty body, is logged and yields null.
                if (httpResponseMessage.StatusCode != HttpStatusCode.OK || string.IsNullOrEmpty(jsonResponse))
                {
                    // Non successful.
                    var logger = LogManager.GetLogger(typeof(AdobeAuthorization));
                    logger?.Log(LogLevel.Error, $"The access token couldn't be refreshed: \n\n{httpResponseMessage.StatusCode}\n\n{jsonResponse}");

                    return null;
                }

                AdobeTokens tokens = JsonConvert.DeserializeObject<AdobeTokens>(jsonResponse);

                // The refresh token that was sent is written onto the result and replaces whatever
                // the response carried, so the next refresh still has one.
                tokens.refresh_token = refreshToken;
                tokens.expiration_time = DateTime.UtcNow;
                // expires_in is taken as seconds from now. For example, expires_in 3600 at
                // 10:00:00 UTC gives 11:00:00.
                tokens.expiration_time = tokens.expiration_time.AddSeconds(tokens.expires_in);
                // Taking off 120 seconds turns the 11:00:00 example into 10:58:00. IsExpired then
                // reports true two minutes early, so a token is not used just as it lapses.
                tokens.expiration_time = tokens.expiration_time.AddSeconds(-120); // 120 seconds less, as margin for expiration.
                
                return tokens;
            }
            catch (Exception ex)
            {
                var logger = LogManager.GetLogger(typeof(AdobeAuthorization));
                logger?.Log(LogLevel.Error, $"The access token couldn't be refreshed: \n\n{ex.ToString()}");

                return null;
            }
        }

        /// <summary>
        /// Downloads the certificate used to check webhook JWT signatures and returns its text with
        /// every double quote removed. That turns a JSON string body into bare base64. Any failure
        /// returns an empty string.
        /// </summary>
        private static string GetValidationKey(Configuration configuration)
        {
            try
            {
                HttpClient httpClient = new HttpClient();
                Uri uri = new Uri(configuration.AdobeOEMConfiguration.JwtValidationCertUrl);

                var requestToGetToken = new HttpRequestMessage(HttpMethod.Get, uri);

                // Certificate handler key, we need only 
                // read access, but this way we can use 1 token
                // for all of the actions in vault.
                requestToGetToken.Headers.Add("x-functions-key", "<certificate-function-key>");

                // Both .Result calls block until the response arrives. The HTTP status is not
                // checked, so the body text is returned whatever the status.
                return httpClient.SendAsync(requestToGetToken).Result.Content.ReadAsStringAsync().Result.Replace("\"", "");
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns false when the Authorization header holds no readable JWT and true when every
        /// check passes. A token that is read but fails validation or any claim check throws
        /// ApplicationException.
        /// </summary>
        public static bool ValidateRequest(NamedValues headers, Configuration configuration, string vaultGuid)
        {
            // Get Authorization JWT Token.
            string jwt = headers.GetValueOrEmpty("Authorization");
            // Every "Bearer " in the header is removed. A value without the prefix passes through
            // unchanged, and a missing header gives an empty string, which the read check below
            // rejects.
            jwt = jwt.Replace("Bearer ", "");


            // 1) Check that the JWT token is signed correctly.
            List<string> validAudiences = new List<string>
            {
                // NOTE: The other values (issuer, hostname and guid) are checked separately.
                "https://webhook-handler.example"
            };
            // The token's iss claim must equal this string exactly, through ValidIssuer below.
            string validIssuer = "289F972C-A361-41C9-94F6-1CA64E125B78";
            JwtSecurityTokenHandler tokenHandler = new JwtSecurityTokenHandler();
            

            // 2) Check that the JWT token can be read at all.
            if (tokenHandler.CanReadToken(jwt))
            {
                try
                {
                    tokenHandler.ReadJwtToken(jwt);
                }
                catch (Exception ex)
                {
                    // Reading of the token failed.
                    var logger = LogManager.GetLogger(typeof(AdobeAuthorization));
                    logger?.Log(LogLevel.Error, $"Adobe Acrobat Sign: The authorization token could not be read.\n\n{ex}");

                    return false;
                }
            }
            else
            {
                // Reading of the token failed.
                var logger = LogManager.GetLogger(typeof(AdobeAuthorization));
                logger?.Log(LogLevel.Error, $"Adobe Acrobat Sign: The authorization token could not be read.");

                return false;
            }

            List<SecurityKey> trustedSigningKeys = new List<SecurityKey>();
            // The certificate is fetched on every request. Decoding and building the certificate
            // happen outside any try here, so their exceptions reach the caller directly.
            var trustedSigningCertificate = new X509Certificate2(Convert.FromBase64String(GetValidationKey(configuration)));
            trustedSigningKeys.Add(new X509SecurityKey(trustedSigningCertificate));

            // The signature must verify against the fetched certificate's key, and the issuer and
            // audience must match. Lifetime is checked with 5 minutes of skew: a token whose exp
            // is 12:00 is still accepted until 12:05.
            TokenValidationParameters validationParameters =
                new TokenValidationParameters()
                {
                    ValidateIssuer = true,
                    ValidIssuer = validIssuer,
                    ValidateIssuerSigningKey = false,
                    IssuerSigningKeys = trustedSigningKeys,
                    RequireSignedTokens = true,
                    ValidateLifetime = true,
                    ClockSkew = TimeSpan.FromMinutes(5),
                    ValidateAudience = true,
                    ValidAudiences = validAudiences
                };

            JwtSecurityToken jwtSecurityToken = null;
            try
            {
                Microsoft.IdentityModel.Tokens.SecurityToken validatedToken;
                // ValidateToken throws on any failed check. The catch below logs the cause and
                // rethrows it wrapped, so nothing past this block runs with an unvalidated token.
                tokenHandler.ValidateToken(jwt, validationParameters, out validatedToken);
                jwtSecurityToken = validatedToken as JwtSecurityToken;
            }
            catch (Exception ex)
            {
                // Token could not be validated.
                var logger = LogManager.GetLogger(typeof(AdobeAuthorization));
                logger?.Log(LogLevel.Error, $"Adobe Acrobat Sign: The authorization token could not be validated.\n\n{ex}");

                throw new ApplicationException("The JWT token did not pass validation.", ex);
            }

            // 3) Check that JWT token contains correct information (hostname, guid,
            //    identity value).
            try
            {
                // Check that correct identity claim (the context that the function 
                // trying to call the webhook, should not be changed).
                Claim identityClaim = jwtSecurityToken.Claims.Where(x => x.Type.Equals("functionIdentity")).First();
                // First throws when no functionIdentity claim exists, and the catch at the end of
                // this block turns that into the same validation exception. The value must match
                // the constant exactly, case included.
                if (identityClaim == null || !identityClaim.Value.Equals("77DC646A-94E9-4366-A7C1-DDEFE1C4A501"))
                {
                    var logger = LogManager.GetLogger(typeof(AdobeAuthorization));
                    logger?.Log(LogLevel.Error, $"Adobe Acrobat Sign: The expected claim 'functionIdentity' was not found.");

                    throw new ApplicationException("The JWT token did not pass validation.");
                }

                // Check that correct host claim containing the correct hostname.
                // webhook uri => http/https/prefix + hostname + / + guest

                // If the hostname in a configuration
                // does not contain http or https prefix,
                // we add those.
                string httpsHost = configuration.WebhookConfiguration.WebhookUrl;
                // Adding a scheme when none is present lets a configured value such as
                // "mycompany.cloudvault.example/anonymous" be parsed as an absolute URI.
                if(!configuration.WebhookConfiguration.WebhookUrl.StartsWith("https://") && !configuration.WebhookConfiguration.WebhookUrl.StartsWith("http://"))
                {
                    httpsHost = "https://" + httpsHost;
                }

                // Build up the Uri for easy hostname reading.
                var uri = new Uri(httpsHost, UriKind.Absolute);
                var hostname = uri.Host;

                Claim hostNameClaim = jwtSecurityToken.Claims.Where(x => x.Type.Equals("hostname")).FirstOrDefault();
                // Both sides are lowercased, so the comparison ignores case. A claim with a null
                // value compares as null against the host and fails.
                if (hostNameClaim == null || string.Compare(hostNameClaim.Value?.ToLowerInvariant(), hostname.ToLowerInvariant(), StringComparison.InvariantCulture) != 0)
                {
                    var logger = LogManager.GetLogger(typeof(AdobeAuthorization));
                    logger?.Log(LogLevel.Error, $"Adobe Acrobat Sign: The expected claim 'hostname' was not found.");

                    throw new ApplicationException("The JWT token did not pass validation.");
                }

                // Check that the correct vault guid is sent.
                Claim guidClaim = jwtSecurityToken.Claims.Where(x => x.Type.Equals("guid")).FirstOrDefault();
                
                // Make vault guid to be without brackets for checking purposes, so like below:
                vaultGuid = vaultGuid.Replace("{", "");
                vaultGuid = vaultGuid.Replace("}", "");
                // Braces are removed so that a vault GUID "{AB12-...}" matches a claim "ab12-...";
                // lowercasing both sides makes the check ignore case.
                if (guidClaim == null || string.Compare( guidClaim.Value?.ToLowerInvariant(), vaultGuid.ToLowerInvariant(), StringComparison.InvariantCulture) != 0)
                {
                    var logger = LogManager.GetLogger(typeof(AdobeAuthorization));
                    logger?.Log(LogLevel.Error, $"Adobe Acrobat Sign: The expected claim 'guid' was not found.");

                    throw new ApplicationException("The JWT token did not pass validation.");
                }
            }
            catch (Exception ex)
            {
                // Every failure in the claim block is logged again here and rethrown as a new
                // ApplicationException that does not carry the inner exception. Deliberate throws
                // above are therefore logged twice.
                var logger = LogManager.GetLogger(typeof(AdobeAuthorization));
                logger?.Log(LogLevel.Error, $"Adobe Acrobat Sign: The JWT token did not pass validation.\n\n{ex}");

                throw new ApplicationException("The JWT token did not pass validation.");
            }

            // Reached only after signature, issuer, audience, lifetime and all three claims have
            // passed.
            return true;
        }
    }
}
