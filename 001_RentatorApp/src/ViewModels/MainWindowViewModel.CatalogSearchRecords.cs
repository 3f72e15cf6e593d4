/*
 * Defines private records that carry Google Veo generation settings, scene video requests and
 * catalog search data for the main window view model. A catalog search query is built in one of
 * two ways: From works off a structured search response, and FromPrompt works off raw prompt text.
 * Both produce search text, include terms and the requested duration. CatalogMomentMatch holds a
 * scored time span inside one catalog video.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Rentator.App.Infrastructure;
using Rentator.App.Services;
using Rentator.Persistence;

namespace Rentator.App.ViewModels {
    public sealed partial class MainWindowViewModel : ObservableObject {

        private sealed partial record GeneratedMediaStatusDefinition;

        private sealed partial record GoogleVeoGenerationOptions(
            string ApiKey,
            string Model,
            string AspectRatio,
            string Resolution,
            int DurationSeconds,
            int Width,
            int Height,
            double EstimatedCostUsd,
            string MediaRoot,
            bool IsGlobalMedia,
            GoogleVeoReferenceImage? ReferenceImage,
            GoogleVeoReferenceVideo? ReferenceVideo = null,
            GoogleVeoVertexExtensionOptions? VertexExtension = null,
            string Transport = "gemini-interactions",
            string ProviderId = "google-veo");

        private sealed record GoogleVeoCanvasOptions(string AspectRatio, string Resolution);
        private sealed record AiProjectSceneVideoRequest(
            AiProjectScenePlanViewModel Scene,
            string Source,
            Rentator.Core.Studio.MediaCatalog? Catalog,
            string? ReferenceImagePath,
            string? ReferenceVideoPath);
        private sealed record CatalogMomentMatch(
            string VideoId,
            string VideoName,
            string VideoRelativePath,
            string PublicUrl,
            double StartSec,
            double EndSec,
            string Summary,
            string SearchableText,
            double Score)
        {
            /// <summary>
            /// The 0.1 floor keeps the duration positive even when EndSec is not after StartSec, so
            /// StartSec 5 with EndSec 5 gives 0.1 rather than 0.
            /// </summary>
            public double DurationSeconds => Math.Max(0.1, EndSec - StartSec);
        }
        private sealed record CatalogPromptSearchQuery(
            string SearchText,
            IReadOnlyList<string> IncludeTerms,
            int RequestedDurationSeconds)
        {
            public static CatalogPromptSearchQuery From(CatalogPromptSearchResponse response, string fallbackPrompt, int requestedDurationSeconds)
            {
                // The list and string properties are settable, so they can still be null despite
                // their initializers; the null checks here and below turn them into empty values.
                var includeTerms = response.IncludeTerms ?? new List<string>();
                var actions = response.Actions ?? new List<string>();
                var subjects = response.Subjects ?? new List<string>();
                // Blank parts are filtered out before the join, so no doubled spaces appear; Query
                // "beach", Actions ["run"] and an empty Mood give "beach run".
                var searchText = string.Join(
                    ' ',
                    new[]
                    {
                        response.Query ?? "",
                        string.Join(' ', includeTerms),
                        string.Join(' ', actions),
                        string.Join(' ', subjects),
                        response.Mood ?? ""
                    }.Where(item => !string.IsNullOrWhiteSpace(item)));
                // If every part was blank, the original prompt is used as search text. Include
                // terms merge includes, actions and subjects, dropping blanks and case-insensitive
                // duplicates while keeping the first spelling, so ["Dog"] plus ["dog", "run"]
                // gives ["Dog", "run"].
                return new CatalogPromptSearchQuery(
                    string.IsNullOrWhiteSpace(searchText) ? fallbackPrompt : searchText,
                    includeTerms.Concat(actions).Concat(subjects)
                        .Where(item => !string.IsNullOrWhiteSpace(item))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    requestedDurationSeconds);
            }

            public static CatalogPromptSearchQuery FromPrompt(string prompt, int requestedDurationSeconds)
            {
                // Include terms are the first ten distinct tokens of the prompt, in order, with
                // duplicates compared case-insensitively.
                return new CatalogPromptSearchQuery(
                    prompt,
                    TokenizeCatalogText(prompt).Distinct(StringComparer.OrdinalIgnoreCase).Take(10).ToList(),
                    requestedDurationSeconds);
            }
        }

        /// <summary>
        /// Mutable shape of a structured search response, with empty defaults for every member.
        /// </summary>
        private sealed class CatalogPromptSearchResponse
        {
            public string Query { get; set; } = "";
            public List<string> IncludeTerms { get; set; } = new();
            public List<string> Actions { get; set; } = new();
            public List<string> Subjects { get; set; } = new();
            public string Mood { get; set; } = "";
        }
    }
}
