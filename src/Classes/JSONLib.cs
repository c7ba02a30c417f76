/*
 * Talks to one launcher API endpoint by POSTing form-encoded bodies whose "type" field picks the
 * data, and turns the JSON replies into typed objects with Newtonsoft.Json. The action methods
 * return raw response text, which a caller hands to the matching nested class's FromJson; every
 * FromJson uses the shared Converter.Settings. All requests share one static HttpClient. Most
 * actions go through JSONTool.GetStringFromPOST, which yields an empty string on any exception,
 * while GetFilesListJson lets network and HTTP-status errors surface as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Drasavex.Properties;

namespace Drasavex.Classes
{
    public class JSONLib
    {
        //Declared Stuff
        public static string LauncherAPIUrl = Settings.Default.LauncherAPIUrl + "/api/";
        /// <summary>
        /// Public and mutable; whatever it holds at call time is sent as the "type" of
        /// GetFilesListJson.
        /// </summary>
        public static string api_type_key = "gamefiles_list_s3";
        /// <summary>
        /// Shared by every request here; the handler decompresses gzip and deflate replies before
        /// the body is read.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient(new HttpClientHandler {AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate});

        // JSON Classes
        public class ArticlesList
        {
            [JsonProperty("id")] public long Id { get; set; }

            [JsonProperty("title")] public string Title { get; set; }

            [JsonProperty("description")] public string Description { get; set; }

            [JsonProperty("url")] public string Url { get; set; }

            [JsonProperty("img_url")] public string ImgUrl { get; set; }

            /// <summary>
            /// Read through the IsoDateTimeConverter in Converter.Settings, whose AssumeUniversal
            /// style treats a timestamp without an offset as UTC.
            /// </summary>
            [JsonProperty("date")] public DateTimeOffset Date { get; set; }

            public static List<ArticlesList> FromJson(string json)
            {
                return JsonConvert.DeserializeObject<List<ArticlesList>>(json, Converter.Settings);
            }
        }

        public class FilesList
        {
            [JsonProperty("filePath")] public string FilePath { get; set; }

            [JsonProperty("fileSize")] public long FileSize { get; set; }

            [JsonProperty("modifiedTime")] public long ModifiedTime { get; set; }

            [JsonProperty("hash")] public string Hash { get; set; }


            /// <summary>
            /// Expects an array of arrays, e.g. [[{"filePath":"a"}],[{"filePath":"b"}]] gives two
            /// inner lists of one entry each.
            /// </summary>
            public static List<List<FilesList>> FromJson(string json)
            {
                return JsonConvert.DeserializeObject<List<List<FilesList>>>(json, Converter.Settings);
            }
        }

        public class ServerStatus
        {
            /// <summary>
            /// Both status classes read a success/response envelope; here "response" is a bool, so
            /// {"success":true,"response":true} gives Online and IsGmOnly both true.
            /// </summary>
            [JsonProperty("success")] public bool Online { get; set; }

            [JsonProperty("response")] public bool IsGmOnly { get; set; }


            public static ServerStatus FromJson(string json)
            {
                return JsonConvert.DeserializeObject<ServerStatus>(json, Converter.Settings);
            }
        }

        public class ServerOnlineStatus
        {
            [JsonProperty("success")] public bool Online { get; set; }

            /// <summary>
            /// Same "response" key as ServerStatus, but read as an int count.
            /// </summary>
            [JsonProperty("response")] public int PlayersOnline { get; set; }


            public static ServerOnlineStatus FromJson(string json)
            {
                return JsonConvert.DeserializeObject<ServerOnlineStatus>(json, Converter.Settings);
            }
        }

        //Actions
        public static async Task<string> GetArticlesListJson()
        {
            return await JSONTool.GetStringFromPOST(LauncherAPIUrl,
                new Dictionary<string, string>
                {
                    {"type", "articles_list"},
                });
        }

        public static async Task<string> GetFilesListJson()
        {
            Console.WriteLine("api_type_key: " + api_type_key);
            //Creates the values for the post.
            var values = new Dictionary<string, string>
            {
                {"type", api_type_key}
            };

            using (var content = new FormUrlEncodedContent(values))
            using (var response = await _httpClient.PostAsync(LauncherAPIUrl, content))
            {
                // EnsureSuccessStatusCode throws HttpRequestException on a non-2xx reply, so a
                // failed file list arrives as an exception rather than empty text.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }

        public static async Task<string> GetServerLiveStatus(string serverType = "server_live_status")
        {
            return await JSONTool.GetStringFromPOST(LauncherAPIUrl,
                new Dictionary<string, string>
                {
                    {"type", serverType}
                });
        }

        public static async Task<string> GetServerPlayersOnline(string serverType = "server_live_status")
        {
            // The key is the server type plus "_online", so the default sends
            // "server_live_status_online".
            return await JSONTool.GetStringFromPOST(LauncherAPIUrl,
                new Dictionary<string, string>
                {
                    {"type", serverType + "_online"}
                });
        }

        public class JSONTool
        {
            public static async Task<string> GetStringFromPOST(string URL, Dictionary<string, string> values)
            {
                try
                {
                    using (var content = new FormUrlEncodedContent(values))
                    {
                        var response = await _httpClient.PostAsync(URL, content);
                        // The body is read whatever the HTTP status code is.
                        return await response.Content.ReadAsStringAsync();
                    }
                }
                catch
                {
                    // Network errors and timeouts all end here, and the result looks the same as
                    // an empty reply.
                    return string.Empty;
                }
            }

            /// <summary>
            /// Sends the same form-encoded body as GetStringFromPOST but discards the reply and
            /// swallows every exception, so the caller only learns that the call finished.
            /// </summary>
            public static async Task SendJsonPOST(string URL, Dictionary<string, string> values)
            {
                try
                {
                    using (var content = new FormUrlEncodedContent(values))
                    {
                        await _httpClient.PostAsync(URL, content);
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }
    }

    internal static class Converter
    {
        /// <summary>
        /// Ignore treats "$id"-style keys as plain data, and DateParseHandling.None keeps date-like
        /// text as strings until a DateTimeOffset property hands it to the ISO converter.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
            {
                new Newtonsoft.Json.Converters.IsoDateTimeConverter
                    {DateTimeStyles = System.Globalization.DateTimeStyles.AssumeUniversal}
            }
        };
    }

    /// <summary>
    /// Maps long values to JSON strings of digits and back, e.g. "42" reads as 42L and 42L writes
    /// as "42".
    /// </summary>
    internal class ParseStringConverter : JsonConverter
    {
        public static readonly ParseStringConverter Singleton = new ParseStringConverter();

        public override bool CanConvert(Type t)
        {
            return t == typeof(long) || t == typeof(long?);
        }

        public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
        {
            // A JSON null becomes null, which suits the long? case CanConvert accepts.
            if (reader.TokenType == JsonToken.Null) return null;
            var value = serializer.Deserialize<string>(reader);
            long l;
            if (long.TryParse(value, out l))
                return l;
            // Text long.TryParse rejects, such as "4.2" or a number beyond the long range, fails
            // the read here.
            throw new Exception("Cannot unmarshal type long");
        }

        public override void WriteJson(JsonWriter writer, object untypedValue, JsonSerializer serializer)
        {
            if (untypedValue == null)
            {
                serializer.Serialize(writer, null);
                return;
            }

            var value = (long) untypedValue;
            serializer.Serialize(writer, value.ToString());
        }
    }
}
