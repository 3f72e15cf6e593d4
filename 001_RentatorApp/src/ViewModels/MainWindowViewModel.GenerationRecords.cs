/*
 * Declares private nested records and an exception that the view model uses as value carriers
 * between its steps. They cover narration requests, semantic review outcomes, token usage, typed
 * JSON completions, timeline drop placement and reveal mask previews. Positional records get value
 * equality, so two instances with equal fields compare as equal.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Rentator.App.Infrastructure;
using Rentator.Core.Studio;
using Rentator.Rendering;
using OpenTK.Mathematics;
using NAudio.Wave;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
            private sealed partial record RecoveredAiProjectMediaPlacement(
                TimelineTrack Track,
                TimelineClip Clip,
                MediaAsset Asset);
            /// <summary>
            /// Ties a scene plan and one of its message plans to the voice id that narration should
            /// use.
            /// </summary>
            private sealed record AiProjectNarrationRequest(
                AiProjectScenePlanViewModel Scene,
                AiProjectMessagePlanViewModel Message,
                string VoiceId);
            private sealed record SceneGeneratorSemanticReviewResult(bool Passed, string Summary, string Correction);
            /// <summary>
            /// Token counts here are plain ints, unlike the nullable counts in the completion
            /// record below.
            /// </summary>
            private sealed record PortalTokenUsage(int PromptTokens, int CompletionTokens);
            /// <summary>
            /// Value holds the result parsed into T, and Content keeps the raw text. The nullable
            /// counts let a missing usage field stay distinct from zero.
            /// </summary>
            private sealed record DeepSeekJsonCompletion<T>(
                T Value,
                string Content,
                int? PromptTokens,
                int? CompletionTokens,
                int? ReasoningTokens,
                string FinishReason);
    /// <summary>
    /// TrackWasExisting and UsedPreferredTrack record whether the drop reused a track and whether
    /// it was the preferred one.
    /// </summary>
    private sealed record TimelineDropPlacement(
        TimelineTrack Track,
        bool TrackWasExisting,
        int InsertIndex,
        bool UsedPreferredTrack);
    private sealed record RevealMaskPreview(string PreviewStripPath, TimeSpan Position, TimeSpan Duration, int FrameWidth);
    private sealed partial record GeneratedMediaStatusDefinition(
        string ProviderName,
        string StatusKey,
        string ErrorKey,
        string ElapsedSecondsKey);
    /// <summary>
    /// Because it derives from InvalidOperationException, handlers for that base type also catch
    /// it, while callers can still single out this subtype.
    /// </summary>
    private sealed class DeepSeekJsonResponseException : InvalidOperationException
    {
        public DeepSeekJsonResponseException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the underlying failure as the inner exception.
        /// </summary>
        public DeepSeekJsonResponseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
