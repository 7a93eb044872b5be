/*
 * Shapes for deserializing an error payload: a top-level errors list whose items each hold
 * category, code, detail and field strings.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Api
{
    public class SquareError
    {
        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("detail")]
        public string Detail { get; set; }

        [JsonProperty("field")]
        public string Field { get; set; }
    }

    public class SquareErrorResponse
    {
        /// <summary>
        /// Stays null when the JSON has no errors property, so check it before iterating.
        /// </summary>
        [JsonProperty("errors")]
        public List<SquareError> Errors { get; set; }
    }
}
