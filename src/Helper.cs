/*
 * Static helpers for the vault application. Two methods dump an incoming webhook request, or an
 * outgoing webhook result, to the Windows event log, but only when the caller passes true for
 * advanced logging. One method formats an ObjVer as a compact string. Two methods inspect
 * MFIdentifier-based properties, and the text reader falls back to a default when the identifier
 * is null or unresolved.
 */
using MFilesAPI;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using System;
using System.Net.Http.Headers;
using System.Text;

namespace AdobeSignVaultApp
{
    public static class Helper
    {

        public static bool Debug = false;

        public const string EncryptionIdentifier = "encrypted:";

        public static void ReportIncomingWebhookToEventLog(EventHandlerEnvironment env, bool advancedLogginEnabled)
        {
            if (advancedLogginEnabled)
            {
                string body = "";
                if (env.InputBytes != null)
                {
                    // Bytes are decoded with Encoding.Default rather than a fixed encoding such as
                    // UTF-8.
                    body = Encoding.Default.GetString(env.InputBytes);
                }

                var headers = env.InputHttpHeaders;
                var headersString = "";
                // GetValueOrEmpty, defined in MFNamedValuesExtensions, catches any exception from
                // reading a header and returns an empty string instead.
                foreach (string key in headers.Names)
                {
                    headersString = headersString + key + ":" + headers.GetValueOrEmpty(key) + "\n";
                }
                // The entry lists the query string, HTTP method, headers (one key:value per line)
                // and body, separated by blank lines.
                SysUtils.ReportInfoToEventLog("Incoming HTTP request:\n\n" + env.InputQueryString + "\n\n" + env.InputHttpMethod + "\n\n" + headersString + "\n\n" + body + "\n\n");
            }
        }

        public static void ReportOutgoingWebhookToEventLog(AnonymousExtensionMethodResult result, bool advancedLogginEnabled)
        {
            if (advancedLogginEnabled)
            {
                string body = "";
                // A null result yields an empty body and no headers, but the entry is still
                // written to the log.
                if (result?.GetOutputBytes() != null)
                {
                    body = Encoding.Default.GetString(result?.GetOutputBytes());
                }

                var headers = result?.OutputHttpHeadersValue;
                var headersString = "";
                if (headers != null)
                {
                    foreach (string key in headers.Names)
                    {
                        headersString = headersString + key + ":" + headers.GetValueOrEmpty(key) + "\n";
                    }
                }
                SysUtils.ReportInfoToEventLog("Outgoing HTTP request:\n\n" + headersString + "\n\n" + body + "\n\n");
            }
        }

        public static string ObjVerToString(ObjVer objVer)
        {
            // For example, type 0, ID 42 and version 3 give "0-42-3".
            return objVer.Type + "-" + objVer.ID + "-" + objVer.Version;
        }

        /// <summary>
        /// Returns the property's unlocalized text only when the identifier is resolved and the
        /// property holds a non-null Text or MultiLineText value. Any other data type, a null value
        /// or an unresolved identifier yields defaultValue. For example, an integer property
        /// returns the default, not its number.
        /// </summary>
        public static string GetValue(PropertyValues values, MFIdentifier identifier, string defaultValue = "")
        {
            string returnableValue = "";
            bool isValueSet = false;


            if (identifier != null && identifier.IsResolved)
            {
                MFilesAPI.PropertyValue value = values.GetProperty(identifier.ID);
                if (value != null && !value.Value.IsNULL())
                {
                    if (value.Value.DataType == MFilesAPI.MFDataType.MFDatatypeText || value.Value.DataType == MFilesAPI.MFDataType.MFDatatypeMultiLineText)
                    {
                        isValueSet = true;
                        returnableValue = value.Value.GetValueAsUnlocalizedText();
                    }
                }
            }
            if (!isValueSet)
            {
                returnableValue = defaultValue;
            }

            return returnableValue;

        }

        /// <summary>
        /// Only checks that the identifier is non-null and resolved; it reads no property value.
        /// </summary>
        public static bool CheckPropertyValue(MFIdentifier identifier)
        {
            bool IsResolved = false;

            if (identifier != null && identifier.IsResolved == true)
            {
                IsResolved = true;
            }

            return IsResolved;
        }
    }

}
