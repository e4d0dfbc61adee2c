/*
 * Maps JSON bodies for System.Text.Json, with each property bound to a snake_case key by its
 * attribute. ApiResponse wraps a payload of any type together with page links and page metadata.
 * The two correction classes carry an enabled flag and an event path, one for a request and one
 * for its reply.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DalveTro.Models
{
    public class ApiResponse<T>
    {
        /// <summary>
        /// A body without a given key leaves that property at its default: default(T) for Data,
        /// null for Links and Meta.
        /// </summary>
        [JsonPropertyName("data")]
        public T Data { get; set; }

        [JsonPropertyName("links")]
        public PaginationLinks Links { get; set; }

        [JsonPropertyName("meta")]
        public PaginationMeta Meta { get; set; }
    }

    public class PaginationMeta
    {
        [JsonPropertyName("current_page")]
        public int CurrentPage { get; set; }
        [JsonPropertyName("from")]
        public int From { get; set; }
        [JsonPropertyName("last_page")]
        public int LastPage { get; set; }
        [JsonPropertyName("links")]
        public List<PaginationLinks> Links { get; set; }
        [JsonPropertyName("path")]
        public string Path { get; set; }
        [JsonPropertyName("per_page")]
        public int PerPage { get; set; }
        [JsonPropertyName("to")]
        public int To { get; set; }
        [JsonPropertyName("total")]
        public int Total { get; set; }
    }

    public class PaginationLinks
    {
        [JsonPropertyName("first")]
        public string First { get; set; }
        [JsonPropertyName("last")]
        public string Last { get; set; }
        [JsonPropertyName("prev")]
        public string Prev { get; set; }
        [JsonPropertyName("next")]
        public string Next { get; set; }
    }

    public sealed class CorrectionEnabledRequest
    {
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }

        [JsonPropertyName("event_path")]
        public string EventPath { get; set; } = string.Empty;
    }

    public sealed class CorrectionEnabledResponse
    {
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }

        [JsonPropertyName("updated_at")]
        public long UpdatedAt { get; set; }

        [JsonPropertyName("event_path")]
        public string EventPath { get; set; } = string.Empty;
    }
}
