/*
 * Holds one scene of an AI project as plain data: its text, video prompt, length, source and voice
 * choices, reference file paths, messages, and a reference to the generated video. The second
 * class tracks one media generation job, with status and detail text and the ids of items it
 * produces, which all stay null until set. No logic runs here; only the property defaults shape a
 * new instance.
 */
using System;
using System.Collections.Generic;

namespace Rentator.Core.Studio
{
    public sealed class AiProjectSceneDocument
    {
        /// <summary>
        /// Defaults to a new GUID in "N" format (32 hex digits, no hyphens), so each new scene gets
        /// a distinct id unless the setter replaces it.
        /// </summary>
        public string Id
        {
            get;
            set;
        } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// No initializer, so a new scene starts at 0.
        /// </summary>
        public int Number
        {
            get;
            set;
        }

        public string Title
        {
            get;
            set;
        } = "Scene";

        public string Description
        {
            get;
            set;
        } = string.Empty;

        public string VideoPrompt
        {
            get;
            set;
        } = string.Empty;

        /// <summary>
        /// Starts at 4; the setter takes any int without a range check, including zero or
        /// negatives.
        /// </summary>
        public int DurationSeconds
        {
            get;
            set;
        } = 4;

        /// <summary>
        /// Defaults to the literal "Same as project" rather than null, and VoiceId uses the same
        /// string.
        /// </summary>
        public string VideoSource
        {
            get;
            set;
        } = "Same as project";

        /// <summary>
        /// No initializer, so this and the two reference paths below are null on a new scene.
        /// </summary>
        public string VideoCatalogId
        {
            get;
            set;
        }

        public string VoiceId
        {
            get;
            set;
        } = "Same as project";

        public string VideoReferenceImagePath
        {
            get;
            set;
        }

        public string VideoReferenceVideoPath
        {
            get;
            set;
        }

        /// <summary>
        /// Each scene builds its own reference labelled "Video", so it also gets its own fresh
        /// JobId.
        /// </summary>
        public AiProjectGeneratedMediaReference Video
        {
            get;
            set;
        } = new AiProjectGeneratedMediaReference
        {
            Label = "Video"
        };

        /// <summary>
        /// Starts as an empty list, though the public setter can still assign null.
        /// </summary>
        public List<AiProjectMessageDocument> Messages
        {
            get;
            set;
        } = [];
    }

    public sealed class AiProjectGeneratedMediaReference
    {
        public string JobId
        {
            get;
            set;
        } = Guid.NewGuid().ToString("N");

        public string Label
        {
            get;
            set;
        } = "Media";

        /// <summary>
        /// Status and Detail are free strings, not an enum, and start as waiting text.
        /// </summary>
        public string Status
        {
            get;
            set;
        } = "Waiting";

        public string Detail
        {
            get;
            set;
        } = "Waiting for media generation.";

        public string AssetId
        {
            get;
            set;
        }

        public string LayerId
        {
            get;
            set;
        }

        public string TimelineTrackId
        {
            get;
            set;
        }

        public string TimelineClipId
        {
            get;
            set;
        }

        public string AudioClipId
        {
            get;
            set;
        }

        public string VoiceoverSegmentId
        {
            get;
            set;
        }

        public string CaptionDocumentId
        {
            get;
            set;
        }

        public string CaptionSegmentId
        {
            get;
            set;
        }

        public string CaptionLayerId
        {
            get;
            set;
        }

        public string CaptionTimelineClipId
        {
            get;
            set;
        }
    }
}
