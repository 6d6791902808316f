/*
 * Sends usage events to PostHog's capture endpoint. Each Post...Event method starts from the
 * shared properties built by PrepareGeneralAttribute, adds its own keys, and hands the dictionary
 * to SendToServer, which runs SendEvent on a pool thread without waiting. SendEvent reads the
 * shared ConfigManager state for the build flag and user id, serializes one JSON body with
 * Newtonsoft.Json and posts it. Failures are logged and never returned, so callers learn nothing
 * about delivery.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using Newtonsoft.Json;
using System.Net.Http.Headers;



namespace Utils
{
    /// <summary>
    /// The host is an expression-bodied property, so the POSTHOG_API_HOST variable is read again
    /// for every event and a change applies to the next send.
    /// </summary>
    public static class ServerEvents
    {
        #region Private Constant Values

        // Staging
        private static readonly string postHogStageApiKey = "<POSTHOG_STAGE_API_KEY>";
        // Production
        private static readonly string postHogProductionApiKey = "<POSTHOG_PRODUCTION_API_KEY>";
        // PostHog Api Host, taken from the POSTHOG_API_HOST environment variable when it is set
        private static string postHogApiHost => Environment.GetEnvironmentVariable("POSTHOG_API_HOST") ?? "https://eu.posthog.com";

        /// <summary>
        /// name of the app.
        /// </summary>
        public const string AppName = "teltetro Link WIDE 2 printer driver";

        /// <summary>
        /// name of the OS.
        /// </summary>
        public const string OsName = "Windows";

        /// <summary>
        /// Post print success event to SendEvent.
        /// </summary>
        /// <param name="numberOfSuccessCopy"></param>
        public static void PostPrintSuccessEvent( double numberOfSuccessCopy, string deviceId)
        {
            // Keys added below must differ from the general ones, since Dictionary.Add throws on a
            // duplicate key on the caller's thread before anything is sent.
            var generalProps = PrepareGeneralAttribute();

            generalProps.Add("device_id", deviceId);

            generalProps.Add("copies", numberOfSuccessCopy);

            // Size is always wide.
            generalProps.Add("size", "wide");

            // image_quality
            // "0": Rich
            // "1": Natural
            generalProps.Add("print_mode", ConfigManager.ConfigData.ImageQuality == "0" ? "rich" : "natural");
            // printed_at is local wall-clock time with the offset appended, e.g. 14:05:00 local at
            // UTC+09:00 ends in T14:05:00+09:00, while $sent_at in the general properties is UTC
            // with a Z.
            string currentTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + GetUtcOffset();
            generalProps.Add("printed_at", currentTime);


            // These corrections come from LogColorValues, not from the colour fields of
            // ConfigData, so a ConfigManager must have been constructed first for LogColorValues
            // to be non-null.
            generalProps.Add("image_correction_brt", ConfigManager.LogColorValues.LogBrightnessValue);
            generalProps.Add("image_correction_con", ConfigManager.LogColorValues.LogContrastValue);
            generalProps.Add("image_correction_sat", ConfigManager.LogColorValues.LogSaturationValue);
            generalProps.Add("image_correction_cyan", ConfigManager.LogColorValues.LogCyanValue);
            generalProps.Add("image_correction_magenta", ConfigManager.LogColorValues.LogMagentaValue);
            generalProps.Add("image_correction_yellow", ConfigManager.LogColorValues.LogYellowValue);

            SendToServer("print_success", generalProps);
        }

        /// <summary>
        /// Post print fail event to SendEvent.
        /// </summary>
        /// <param name="errorCode"></param>

        public static void PostPrintFailureEvent(string errorCode, string deviceId)
        {
            // Only the device id and the error code are added, and the error code is sent as the
            // given string.
            var generalProps = PrepareGeneralAttribute();
            generalProps.Add("device_id", deviceId);
            generalProps.Add("error_code", errorCode);

            SendToServer("print_failure", generalProps);
        }

        /// <summary>
        /// Post connect success event to SendEvent.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="fwVersion"></param>
        /// 
        public static void PostConnectSuccessEvent(double totalAttemptCount, double totalSuccessCount ,string deviceId, string fwVersion)
        {
            // The attempt and success totals travel as doubles alongside the device id and
            // firmware version.
            var generalProps = PrepareGeneralAttribute();
            generalProps.Add("device_id", deviceId);
            generalProps.Add("fw_version", fwVersion);
            generalProps.Add("total_print_attempt_count", totalAttemptCount);
            generalProps.Add("total_print_success_count", totalSuccessCount);

            SendToServer("connect_success", generalProps);
        }

        /// <summary>
        /// Post connect fail event to SendEvent.
        /// </summary>
        /// <param name="errorCode"></param>
        public static void PostConnectFailureEvent(string errorCode)
        {
            // Unlike the other events, this one carries no device id, only the general properties
            // and the error code.
            var generalProps = PrepareGeneralAttribute();
            generalProps.Add("error_code", errorCode);

            SendToServer("connect_failure", generalProps);
        }

        /// <summary>
        /// Send data to server.
        /// </summary>
        /// <param name="eventName"></param>
        /// <param name="dataProperties"></param>
        private static void SendToServer(string eventName, Object dataProperties)
        {
            // Task.Run returns at once and its task is not kept, so the caller never waits and
            // several events can be in flight together in any order; this catch logs whatever
            // escapes SendEvent's own handler.
            Task.Run(async () =>
            {
                try
                {
                    await SendEvent(eventName, dataProperties);
                }
                catch (Exception ex)
                {
                    Logger.RalvaVo.Error("Logging failed due to: " + ex.Message, "SendToServer");
                }
            });
        }

        /// <summary>
        /// Send event to the PostHog
        /// </summary>
        /// <param name="eventName"></param>
        /// <param name="dataProperties"></param>
        public async static Task SendEvent(string eventName, Object dataProperties)
        {
            try
            {
                // IsProductLine picks the production key when true and the staging key otherwise;
                // a null ConfigData or RegionData makes these reads throw, and the catch below
                // logs that.
                bool isProductionBuild = ConfigManager.ConfigData.IsProductLine;

                // Without a stored UserId, a fresh GUID is made for each event, so such events
                // share no distinct_id.
                string userId = ConfigManager.RegionData.UserId ?? Guid.NewGuid().ToString();
                
                // ---- PostHog POST request with JSON content ----
                using HttpClient client = new HttpClient
                {
                    BaseAddress = new Uri(postHogApiHost)
                };

                // A new HttpClient is built and disposed for every event, so its Accept header is
                // set each time.
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(
                    new MediaTypeWithQualityHeaderValue("application/json"));

                // Serialize the data to JSON string
                string postHogPostJson = JsonConvert.SerializeObject(
                  new
                  {
                      api_key = isProductionBuild ? postHogProductionApiKey : postHogStageApiKey,
                      @event = eventName,
                      distinct_id = userId,
                      uuid = Guid.NewGuid().ToString(),
                      properties = dataProperties
                  });

                using HttpResponseMessage response = await client.PostAsync(
                    "/capture",
                    new StringContent(postHogPostJson));
                // Non-success status codes are neither logged nor retried; only a success response
                // has its body read.
                if (response.IsSuccessStatusCode)
                {
                    // A non-empty body is logged as debug output, and an empty one is logged as an
                    // error with an empty message.
                    string resultAsString = await response.Content.ReadAsStringAsync();
                    // Response string have expected flaged response
                    if (resultAsString != "")
                    {
                        Logger.RalvaVo.Debug($"{resultAsString}", "SendEvent");
                    }
                    else
                    {
                        Logger.RalvaVo.Error($"{resultAsString}", "SendEvent");
                    }
                }
            }
            catch (Exception ex)
            {
                // Network, serialization and null-reference errors all end here as a logged
                // message.
                Logger.RalvaVo.Error(ex.Message, "SendEvent");
            }
        }

        /// <summary>
        /// Get region name from region label. 
        /// </summary>
        public static string GetRegion()
        {
            // Maps the stored region code: "0" europe, "1" us, "2" china, "3" other; any other
            // value, including null, leaves the empty string, e.g. "4" returns "".
            string regionValue = "";
            if (ConfigManager.RegionData.Region == "0")
            {
                regionValue = "europe";
            }
            else if (ConfigManager.RegionData.Region == "1")
            {
                regionValue = "us";
            }
            if (ConfigManager.RegionData.Region == "2")
            {
                regionValue = "china";
            }
            if (ConfigManager.RegionData.Region == "3")
            {
                regionValue = "other";
            }
            return regionValue;
        }

        /// <summary>
        /// Prepare general attribute to send with every event.
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, object> PrepareGeneralAttribute()
        {
            // Built fresh on each call, with $sent_at taken now in UTC, so every event gets its
            // own timestamp; the nested $set entry carries the region from GetRegion.
            return new Dictionary<string, object>
            {
                {"$app_name", AppName},
                {"$app_version", ConfigManager.ConfigData.DriverVersion},
                {"$locale", CultureInfo.CurrentCulture.Name},
                {"$os_name", OsName},
                {"$os_version", Environment.OSVersion.Version.ToString()},
                {"$sent_at", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")},
                {
                    "$set", new Dictionary<string, object>
                    {
                        {"region", GetRegion()}
                    }
                }
            };
        }

        /// <summary>
        /// The offset is measured for the current instant, so it includes any daylight saving in
        /// force now.
        /// </summary>
        public static string GetUtcOffset()
        {
            DateTime utcNow = DateTime.UtcNow;

            TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(utcNow);

            string sign = offset < TimeSpan.Zero ? "-" : "+";
            // The sign comes from the whole span before hours and minutes are made positive and
            // zero-padded, e.g. -03:30 has Hours -3 and Minutes -30 and formats as "-03:30"; a
            // zero offset gives "+00:00".
            string hoursOffset = Math.Abs(offset.Hours).ToString("00");
            string minutesOffset = Math.Abs(offset.Minutes).ToString("00");

            return sign + hoursOffset + ":" + minutesOffset;
        }
        #endregion
    }
}
