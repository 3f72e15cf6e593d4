/*
 * Holds the bindable state behind the export, publish, voice library, navigation, media search, AI
 * project composer and caption synchronization panels of the main window view model. Most setters
 * go through SetProperty and act only when the stored value really changed, then raise change
 * notifications for the derived read-only properties, re-query command availability or refresh the
 * filtered lists that depend on them. Export kind and format are stored as strings, and sets of
 * boolean radio-style properties are computed from them. Numeric inputs are clamped on the way in,
 * and text inputs are trimmed or given defaults. Visibility of derived values therefore relies on
 * each setter naming every dependent property it affects.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using Rentator.App.Infrastructure;
using Rentator.Persistence;

namespace Rentator.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Checks the file system on every read, so a file deleted after export turns this false, but
    /// no change notification follows unless something else raises it.
    /// </summary>
    public bool HasSelectedExportOutput =>
        !string.IsNullOrWhiteSpace(ExportOutputPath) && File.Exists(ExportOutputPath);

    /// <summary>
    /// An output counts as ready only after export progress reports completion and the chosen path
    /// still names an existing file.
    /// </summary>
    public bool HasExportOutput => IsExportProgressCompleted && HasSelectedExportOutput;

    public bool UploadExportToTikTok
    {
        get => _uploadExportToTikTok;
        set
        {
            // Coerces a request to turn the upload on into false while the preconditions fail, so
            // the flag can never be stored as true when the upload cannot happen.
            if (value && !CanUploadExportToTikTok)
            {
                value = false;
            }

            SetProperty(ref _uploadExportToTikTok, value);
        }
    }

    /// <summary>
    /// All four conditions must hold: TikTok configured and connected, a video export, and the MP4
    /// container; any other kind or format disables the upload.
    /// </summary>
    public bool CanUploadExportToTikTok =>
        IsTikTokConfigured &&
        IsTikTokConnected &&
        IsVideoExportSelected &&
        IsVideoFormatMp4Selected;

    /// <summary>
    /// Tests the same conditions as CanUploadExportToTikTok in the same order and returns the
    /// message for the first one that fails, so the text names the next step, not every missing
    /// requirement.
    /// </summary>
    public string TikTokExportOptionDetail
    {
        get
        {
            if (!IsTikTokConfigured)
            {
                return "Configure TikTok client key/secret to enable draft upload.";
            }

            if (!IsTikTokConnected)
            {
                return "Connect TikTok in Settings before exporting.";
            }

            if (!IsVideoExportSelected)
            {
                return "TikTok draft upload is available for video exports.";
            }

            return !IsVideoFormatMp4Selected
                ? "TikTok draft upload requires MP4."
                : "Sends the exported MP4 to TikTok inbox/drafts for manual posting.";
        }
    }

    /// <summary>
    /// Radio-style flag computed from the stored export kind string. Setting it false changes
    /// nothing and only re-raises the notification so the bound control reads the unchanged value
    /// back; only true switches the kind through SelectExportKind.
    /// </summary>
    public bool IsVideoExportSelected
    {
        get => _exportKind.Equals("Video", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (!value)
            {
                OnPropertyChanged(nameof(IsVideoExportSelected));
                return;
            }

            SelectExportKind("Video");
        }
    }

    public bool IsImageExportSelected
    {
        get => _exportKind.Equals("Image", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (!value)
            {
                OnPropertyChanged(nameof(IsImageExportSelected));
                return;
            }

            SelectExportKind("Image");
        }
    }

    public bool IsAudioExportSelected
    {
        get => _exportKind.Equals("Audio", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (!value)
            {
                OnPropertyChanged(nameof(IsAudioExportSelected));
                return;
            }

            SelectExportKind("Audio");
        }
    }

    /// <summary>
    /// True for both video and image exports; audio is the only non-visual kind.
    /// </summary>
    public bool IsVisualExport => IsVideoExportSelected || IsImageExportSelected;

    /// <summary>
    /// Like the kind flags, the format flags only act on true; a false write re-raises the
    /// notification and leaves ExportVideoFormat as it was.
    /// </summary>
    public bool IsVideoFormatMp4Selected
    {
        get => _exportVideoFormat.Equals("MP4", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (!value)
            {
                OnPropertyChanged(nameof(IsVideoFormatMp4Selected));
                return;
            }

            ExportVideoFormat = "MP4";
        }
    }

    public bool IsVideoFormatWebmSelected
    {
        get => _exportVideoFormat.Equals("WEBM", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (!value)
            {
                OnPropertyChanged(nameof(IsVideoFormatWebmSelected));
                return;
            }

            ExportVideoFormat = "WEBM";
        }
    }

    public bool IsVideoFormatMovSelected
    {
        get => _exportVideoFormat.Equals("MOV", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (!value)
            {
                OnPropertyChanged(nameof(IsVideoFormatMovSelected));
                return;
            }

            ExportVideoFormat = "MOV";
        }
    }

    /// <summary>
    /// Image format flags follow the same pattern and store through ExportImageFormat, which keeps
    /// the output path extension in step.
    /// </summary>
    public bool IsImageFormatPngSelected
    {
        get => _exportImageFormat.Equals("PNG", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (!value)
            {
                OnPropertyChanged(nameof(IsImageFormatPngSelected));
                return;
            }

            ExportImageFormat = "PNG";
        }
    }

    public bool IsImageFormatJpgSelected
    {
        get => _exportImageFormat.Equals("JPG", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (!value)
            {
                OnPropertyChanged(nameof(IsImageFormatJpgSelected));
                return;
            }

            ExportImageFormat = "JPG";
        }
    }

    /// <summary>
    /// Audio format flags follow the same pattern through ExportAudioFormat.
    /// </summary>
    public bool IsAudioFormatMp3Selected
    {
        get => _exportAudioFormat.Equals("MP3", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (!value)
            {
                OnPropertyChanged(nameof(IsAudioFormatMp3Selected));
                return;
            }

            ExportAudioFormat = "MP3";
        }
    }

    public bool IsAudioFormatWavSelected
    {
        get => _exportAudioFormat.Equals("WAV", StringComparison.OrdinalIgnoreCase);
        set
        {
            if (!value)
            {
                OnPropertyChanged(nameof(IsAudioFormatWavSelected));
                return;
            }

            ExportAudioFormat = "WAV";
        }
    }

    /// <summary>
    /// Changing the video format is the single place where the three format flags, the label, the
    /// TikTok option state and the output path extension are brought up to date.
    /// </summary>
    public string ExportVideoFormat
    {
        get => _exportVideoFormat;
        set
        {
            if (!SetProperty(ref _exportVideoFormat, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsVideoFormatMp4Selected));
            OnPropertyChanged(nameof(IsVideoFormatWebmSelected));
            OnPropertyChanged(nameof(IsVideoFormatMovSelected));
            OnPropertyChanged(nameof(ExportFormatLabel));
            OnPropertyChanged(nameof(CanUploadExportToTikTok));
            OnPropertyChanged(nameof(TikTokExportOptionDetail));
            // Keeps the extension of the chosen output path matched to the newly selected
            // container.
            UpdateExportOutputPathExtension();
            // Switching from MP4 to WEBM or MOV makes the upload impossible, so a previously
            // enabled upload is cleared here instead of being left on.
            if (!CanUploadExportToTikTok && UploadExportToTikTok)
            {
                UploadExportToTikTok = false;
            }
        }
    }

    /// <summary>
    /// Image format changes raise the PNG and JPG flags and the label, then update the output path
    /// extension; they do not touch TikTok state, since upload only applies to video.
    /// </summary>
    public string ExportImageFormat
    {
        get => _exportImageFormat;
        set
        {
            if (!SetProperty(ref _exportImageFormat, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsImageFormatPngSelected));
            OnPropertyChanged(nameof(IsImageFormatJpgSelected));
            OnPropertyChanged(nameof(ExportFormatLabel));
            UpdateExportOutputPathExtension();
        }
    }

    /// <summary>
    /// Audio format changes mirror the image format setter for the MP3 and WAV flags.
    /// </summary>
    public string ExportAudioFormat
    {
        get => _exportAudioFormat;
        set
        {
            if (!SetProperty(ref _exportAudioFormat, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsAudioFormatMp3Selected));
            OnPropertyChanged(nameof(IsAudioFormatWavSelected));
            OnPropertyChanged(nameof(ExportFormatLabel));
            UpdateExportOutputPathExtension();
        }
    }

    /// <summary>
    /// While nothing has been chosen, the getter reports the first entry of
    /// ExportMotionRenderMethods without storing it.
    /// </summary>
    public ExportMotionRenderOption SelectedExportMotionRenderMethod
    {
        get => _selectedExportMotionRenderMethod ?? ExportMotionRenderMethods[0];
        set => SetProperty(ref _selectedExportMotionRenderMethod, value);
    }

    public string ExportQuality
    {
        get => _exportQuality;
        set
        {
            if (!SetProperty(ref _exportQuality, value))
            {
                return;
            }

            // Picking a preset overwrites the bitrate, for example "High (8 Mbps)" sets 8.
            // "Custom" or any other label falls through to the current value, so the last bitrate
            // is kept for manual editing.
            ExportBitrateMbps = value switch
            {
                "Low (4 Mbps)" => 4,
                "Standard (5 Mbps)" => 5,
                "High (8 Mbps)" => 8,
                _ => ExportBitrateMbps
            };
            // Only the custom flag is raised here; the bitrate notification comes from its own
            // setter.
            OnPropertyChanged(nameof(IsCustomExportQuality));
        }
    }

    /// <summary>
    /// Case-insensitive, so "custom" also counts as the custom quality.
    /// </summary>
    public bool IsCustomExportQuality => ExportQuality.Equals("Custom", StringComparison.OrdinalIgnoreCase);

    public double ExportBitrateMbps
    {
        get => _exportBitrateMbps;
        // Bitrate is kept between 0.5 and 100 Mbps: a value of 250 is stored as 100 and 0 as 0.5.
        set => SetProperty(ref _exportBitrateMbps, Math.Clamp(value, 0.5, 100.0));
    }

    public int ExportWidth
    {
        get => _exportWidth;
        // Setting the width passes isWidthChanged: true and setting the height passes false, so
        // SetExportSize derives the other dimension from the one edited.
        set => SetExportSize(value, isWidthChanged: true);
    }

    public int ExportHeight
    {
        get => _exportHeight;
        set => SetExportSize(value, isWidthChanged: false);
    }

    /// <summary>
    /// Shows the format of the active export kind; when neither video nor image is selected, it
    /// falls back to the audio format.
    /// </summary>
    public string ExportFormatLabel =>
        IsVideoExportSelected
            ? ExportVideoFormat
            : IsImageExportSelected
                ? ExportImageFormat
                : ExportAudioFormat;

    public double ExportProgress
    {
        get => _exportProgress;
        private set
        {
            // Progress is clamped to the 0 to 1 range, so 1.2 is stored as 1, and the remaining
            // time estimate is recalculated only when the stored value changes.
            if (SetProperty(ref _exportProgress, Math.Clamp(value, 0.0, 1.0)))
            {
                UpdateExportEstimatedRemaining();
            }
        }
    }

    public string ExportProgressTitle
    {
        get => _exportProgressTitle;
        private set => SetProperty(ref _exportProgressTitle, value);
    }

    public string ExportProgressStatus
    {
        get => _exportProgressStatus;
        private set => SetProperty(ref _exportProgressStatus, value);
    }

    public string ExportEstimatedRemaining
    {
        get => _exportEstimatedRemaining;
        private set => SetProperty(ref _exportEstimatedRemaining, value);
    }

    public string ExportOutputActionLabel
    {
        get => _exportOutputActionLabel;
        private set => SetProperty(ref _exportOutputActionLabel, value);
    }

    public bool IsPublishDialogOpen
    {
        get => _isPublishDialogOpen;
        private set
        {
            // Opening or closing the publish dialog re-queries the publish commands.
            if (SetProperty(ref _isPublishDialogOpen, value))
            {
                RaisePublishCommandAvailability();
            }
        }
    }

    public bool IsPublishProcessing
    {
        get => _isPublishProcessing;
        private set
        {
            // Processing state is part of CanConfirmPublish, so both that property and the
            // commands are refreshed when it flips.
            if (SetProperty(ref _isPublishProcessing, value))
            {
                OnPropertyChanged(nameof(CanConfirmPublish));
                RaisePublishCommandAvailability();
            }
        }
    }

    public string PublishFilePath
    {
        get => _publishFilePath;
        set
        {
            // Surrounding whitespace is trimmed and null becomes an empty string, so the path
            // checks below never see null.
            var normalized = value?.Trim() ?? "";
            if (!SetProperty(ref _publishFilePath, normalized))
            {
                return;
            }

            OnPropertyChanged(nameof(PublishFileName));
            OnPropertyChanged(nameof(CanConfirmPublish));
            RaisePublishCommandAvailability();
        }
    }

    /// <summary>
    /// Shows only the file name part of the path, or a placeholder when no path is set.
    /// </summary>
    public string PublishFileName =>
        !string.IsNullOrWhiteSpace(PublishFilePath)
            ? Path.GetFileName(PublishFilePath)
            : "No file selected";

    public string PublishDestination
    {
        get => _publishDestination;
        set
        {
            var normalized = value?.Trim();
            var next = string.Equals(normalized, "TikTok", StringComparison.OrdinalIgnoreCase)
                ? "TikTok"
                : "TikTok";
            // Only a real change raises the confirm state and command availability.
            if (!SetProperty(ref _publishDestination, next))
            {
                return;
            }

            OnPropertyChanged(nameof(CanConfirmPublish));
            RaisePublishCommandAvailability();
        }
    }

    public string PublishCopyText
    {
        get => _publishCopyText;
        set
        {
            // Null copy text is stored as an empty string.
            if (SetProperty(ref _publishCopyText, value ?? ""))
            {
                RaisePublishCommandAvailability();
            }
        }
    }

    public string PublishStatusMessage
    {
        get => _publishStatusMessage;
        private set => SetProperty(ref _publishStatusMessage, value);
    }

    public double PublishProgress
    {
        get => _publishProgress;
        private set => SetProperty(ref _publishProgress, Math.Clamp(value, 0.0, 1.0));
    }

    /// <summary>
    /// Every condition must hold. The file must exist at the moment of evaluation and carry a .mp4
    /// extension in any letter case, so "clip.MP4" passes and "clip.mov" fails.
    /// </summary>
    public bool CanConfirmPublish =>
        IsPublishDialogOpen &&
        !IsPublishProcessing &&
        !IsTikTokBusy &&
        IsTikTokConfigured &&
        IsTikTokConnected &&
        PublishDestination.Equals("TikTok", StringComparison.OrdinalIgnoreCase) &&
        File.Exists(PublishFilePath) &&
        Path.GetExtension(PublishFilePath).Equals(".mp4", StringComparison.OrdinalIgnoreCase);

    public string VoiceLibrarySearchQuery
    {
        get => _voiceLibrarySearchQuery;
        set
        {
            // Each change of the search text rebuilds the voice library list at once.
            if (SetProperty(ref _voiceLibrarySearchQuery, value))
            {
                RefreshVoiceLibrary();
            }
        }
    }

    public bool VoiceLibraryFavoritesOnly
    {
        get => _voiceLibraryFavoritesOnly;
        private set
        {
            // Toggling favorites-only updates the tooltip that describes the next click and
            // refilters the list.
            if (SetProperty(ref _voiceLibraryFavoritesOnly, value))
            {
                OnPropertyChanged(nameof(VoiceLibraryFavoritesToolTip));
                RefreshVoiceLibrary();
            }
        }
    }

    /// <summary>
    /// The tooltip describes what a click will do, so it reads the opposite of the current state.
    /// </summary>
    public string VoiceLibraryFavoritesToolTip => VoiceLibraryFavoritesOnly
        ? "Show all voices"
        : "Show favorite voices";

    public bool VoiceLibraryMaleEnabled
    {
        get => _voiceLibraryMaleEnabled;
        private set
        {
            // The male and female toggles each refilter independently, so both can be off at the
            // same time.
            if (SetProperty(ref _voiceLibraryMaleEnabled, value))
            {
                OnPropertyChanged(nameof(VoiceLibraryMaleToolTip));
                RefreshVoiceLibrary();
            }
        }
    }

    public bool VoiceLibraryFemaleEnabled
    {
        get => _voiceLibraryFemaleEnabled;
        private set
        {
            if (SetProperty(ref _voiceLibraryFemaleEnabled, value))
            {
                OnPropertyChanged(nameof(VoiceLibraryFemaleToolTip));
                RefreshVoiceLibrary();
            }
        }
    }

    public string VoiceLibraryMaleToolTip => VoiceLibraryMaleEnabled
        ? "Hide male voices"
        : "Show male voices";

    public string VoiceLibraryFemaleToolTip => VoiceLibraryFemaleEnabled
        ? "Hide female voices"
        : "Show female voices";

    /// <summary>
    /// Counts whatever VoiceLibraryItems holds at read time; this property raises no notification
    /// of its own.
    /// </summary>
    public string VoiceLibrarySummary => $"{VoiceLibraryItems.Count} global voice(s)";

    public bool IsVoiceLibraryAddDialogOpen
    {
        get => _isVoiceLibraryAddDialogOpen;
        private set
        {
            // The add dialog, the adding flag, the new voice id, the preview dialog, the preview
            // generation flag and the preview text all feed the voice command states, so each of
            // them re-queries those commands on change.
            if (SetProperty(ref _isVoiceLibraryAddDialogOpen, value))
            {
                RaiseVoiceLibraryCommandStateChanged();
            }
        }
    }

    public bool IsVoiceLibraryAdding
    {
        get => _isVoiceLibraryAdding;
        private set
        {
            if (SetProperty(ref _isVoiceLibraryAdding, value))
            {
                RaiseVoiceLibraryCommandStateChanged();
            }
        }
    }

    public string VoiceLibraryNewVoiceId
    {
        get => _voiceLibraryNewVoiceId;
        set
        {
            // The voice id is stored trimmed, so " abc " and "abc" count as the same value and
            // raise no second change.
            if (SetProperty(ref _voiceLibraryNewVoiceId, value.Trim()))
            {
                RaiseVoiceLibraryCommandStateChanged();
            }
        }
    }

    public bool IsVoicePreviewTextDialogOpen
    {
        get => _isVoicePreviewTextDialogOpen;
        private set
        {
            if (SetProperty(ref _isVoicePreviewTextDialogOpen, value))
            {
                RaiseVoiceLibraryCommandStateChanged();
            }
        }
    }

    public bool IsVoicePreviewGenerating
    {
        get => _isVoicePreviewGenerating;
        private set
        {
            if (SetProperty(ref _isVoicePreviewGenerating, value))
            {
                RaiseVoiceLibraryCommandStateChanged();
            }
        }
    }

    public string VoicePreviewText
    {
        get => _voicePreviewText;
        set
        {
            if (SetProperty(ref _voicePreviewText, value))
            {
                RaiseVoiceLibraryCommandStateChanged();
            }
        }
    }

    public VoicePreviewPlaybackRequest? VoicePreviewPlaybackRequest
    {
        get => _voicePreviewPlaybackRequest;
        private set => SetProperty(ref _voicePreviewPlaybackRequest, value);
    }

    public string SampleOutputPath
    {
        get => _sampleOutputPath;
        private set => SetProperty(ref _sampleOutputPath, value);
    }

    public string SupportBundlePath
    {
        get => _supportBundlePath;
        private set => SetProperty(ref _supportBundlePath, value);
    }

    public NavigationItemViewModel? ActiveModule
    {
        get => _activeModule;
        private set
        {
            // A null module is stored, but the rest is skipped, so the saved layout and the module
            // selection marks keep their previous values.
            if (!SetProperty(ref _activeModule, value) || value is null)
            {
                return;
            }

            // Records the chosen module title in the project layout settings.
            Project.Settings.Layout.ActiveModule = value.Title;

            // Marks exactly the chosen module as selected by reference identity, clearing the
            // others.
            foreach (var module in Modules)
            {
                module.IsSelected = ReferenceEquals(module, value);
            }

            // Every module and studio category flag is raised because any of them may have flipped
            // with the new module.
            OnPropertyChanged(nameof(IsOnboardingModuleActive));
            OnPropertyChanged(nameof(IsStudioModuleActive));
            OnPropertyChanged(nameof(IsRevealModuleActive));
            OnPropertyChanged(nameof(IsMediaModuleActive));
            OnPropertyChanged(nameof(IsMediaCatalogsModuleActive));
            OnPropertyChanged(nameof(IsScenesModuleActive));
            OnPropertyChanged(nameof(IsSettingsModuleActive));
            OnPropertyChanged(nameof(IsVoiceLibraryModuleActive));
            OnPropertyChanged(nameof(IsQuickToolsModuleActive));
            OnPropertyChanged(nameof(IsEmojiStudioCategoryActive));
            OnPropertyChanged(nameof(IsEffectsStudioCategoryActive));
            OnPropertyChanged(nameof(IsTransitionsStudioCategoryActive));
            OnPropertyChanged(nameof(RevealTransitionSummary));
            OnPropertyChanged(nameof(ShowOnboarding));
            // Every list is refreshed, not just the one for the new module, since each filter can
            // depend on which module is active.
            RefreshMediaSearch();
            RefreshStudioCategories();
            RefreshEmojiLotties();
            RefreshEffectVideos();
            RefreshTransitionShaders();
            RefreshRevealTransitions();
            RefreshSceneGroups();
            RefreshMediaCatalogs();
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public string SearchQuery
    {
        get => _searchQuery;
        set
        {
            if (SetProperty(ref _searchQuery, value))
            {
                // Media search is always refreshed. After it, one other list is refreshed, chosen
                // in the order emoji, effects, transitions, reveal, scenes and media catalogs;
                // studio categories are refreshed when none of those is active.
                RefreshMediaSearch();
                if (IsEmojiStudioCategoryActive)
                {
                    RefreshEmojiLotties();
                }
                else if (IsEffectsStudioCategoryActive)
                {
                    RefreshEffectVideos();
                }
                else if (IsTransitionsStudioCategoryActive)
                {
                    RefreshTransitionShaders();
                }
                else if (IsRevealModuleActive)
                {
                    RefreshRevealTransitions();
                }
                else if (IsScenesModuleActive)
                {
                    RefreshSceneGroups();
                }
                else if (IsMediaCatalogsModuleActive)
                {
                    RefreshMediaCatalogs();
                }
                else
                {
                    RefreshStudioCategories();
                }
            }
        }
    }

    public string MediaScope
    {
        get => _mediaScope;
        set
        {
            // Only "Global" in any letter case selects the global scope; every other value, null
            // included, becomes "Project".
            var normalized = string.Equals(value, "Global", StringComparison.OrdinalIgnoreCase)
                ? "Global"
                : "Project";
            if (!SetProperty(ref _mediaScope, normalized))
            {
                return;
            }

            // The folder filter is cleared first so a folder path taken from the previous scope
            // does not limit results in the new one.
            MediaFolderFilter = "";
            OnPropertyChanged(nameof(IsProjectMediaScope));
            OnPropertyChanged(nameof(IsGlobalMediaScope));
            OnPropertyChanged(nameof(ActiveMediaPreviewRoot));
            OnPropertyChanged(nameof(MediaLibrarySummary));
            RefreshMediaSearch();
            RaiseMediaAssetCommandStateChanged();
            StatusMessage = $"Media library scope: {MediaScope}.";
        }
    }

    public string MediaFolderFilter
    {
        get => _mediaFolderFilter;
        set
        {
            // "All" in any letter case means no folder filter and is stored as an empty string;
            // other values go through NormalizeMediaFolderPath.
            var normalized = string.Equals(value, "All", StringComparison.OrdinalIgnoreCase)
                ? ""
                : NormalizeMediaFolderPath(value);
            if (!SetProperty(ref _mediaFolderFilter, normalized))
            {
                return;
            }

            // The summary and the navigate-up command depend on the current folder, so both are
            // refreshed after the search.
            RefreshMediaSearch();
            OnPropertyChanged(nameof(MediaLibrarySummary));
            (NavigateMediaFolderUpCommand as RelayCommand)?.RaiseCanExecuteChanged();
        }
    }

    public bool IsAiProjectComposerOpen
    {
        get => _isAiProjectComposerOpen;
        private set => SetProperty(ref _isAiProjectComposerOpen, value);
    }

    public int AiProjectComposerSelectedTabIndex
    {
        get => _aiProjectComposerSelectedTabIndex;
        // The composer index is kept between 0 and 2, so 5 becomes 2 and -1 becomes 0.
        set => SetProperty(ref _aiProjectComposerSelectedTabIndex, Math.Clamp(value, 0, 2));
    }

    public int AiProjectPlanSectionIndex
    {
        get => _aiProjectPlanSectionIndex;
        // The plan section index uses the same 0 to 2 range.
        set => SetProperty(ref _aiProjectPlanSectionIndex, Math.Clamp(value, 0, 2));
    }

    public bool IsAiProjectPlanLoading
    {
        get => _isAiProjectPlanLoading;
        private set
        {
            // Loading state feeds IsAiProjectPlanEditable, so that property and the composer
            // commands are refreshed with it.
            if (SetProperty(ref _isAiProjectPlanLoading, value))
            {
                OnPropertyChanged(nameof(IsAiProjectPlanEditable));
                OnAiProjectCommandAvailabilityChanged();
            }
        }
    }

    public bool IsAiProjectMediaGenerating
    {
        get => _isAiProjectMediaGenerating;
        private set
        {
            // Media generation also locks plan editing while it runs.
            if (SetProperty(ref _isAiProjectMediaGenerating, value))
            {
                OnPropertyChanged(nameof(IsAiProjectPlanEditable));
                OnAiProjectCommandAvailabilityChanged();
            }
        }
    }

    public bool IsAiProjectMediaGenerationOptionsOpen
    {
        get => _isAiProjectMediaGenerationOptionsOpen;
        private set => SetProperty(ref _isAiProjectMediaGenerationOptionsOpen, value);
    }

    /// <summary>
    /// Editing needs a plan and is blocked while a plan loads or media is being generated.
    /// </summary>
    public bool IsAiProjectPlanEditable =>
        AiProjectPlan is not null && !IsAiProjectMediaGenerating && !IsAiProjectPlanLoading;

    public bool AiProjectGenerateMusic
    {
        get => _aiProjectGenerateMusic;
        set
        {
            // Each of the four generation toggles refreshes HasAiProjectMediaGenerationSelection
            // and the composer commands, since at least one selected kind is needed.
            if (SetProperty(ref _aiProjectGenerateMusic, value))
            {
                OnPropertyChanged(nameof(HasAiProjectMediaGenerationSelection));
                OnAiProjectCommandAvailabilityChanged();
            }
        }
    }

    public bool AiProjectGenerateVideos
    {
        get => _aiProjectGenerateVideos;
        set
        {
            if (SetProperty(ref _aiProjectGenerateVideos, value))
            {
                OnPropertyChanged(nameof(HasAiProjectMediaGenerationSelection));
                OnAiProjectCommandAvailabilityChanged();
            }
        }
    }

    public bool AiProjectGenerateAudio
    {
        get => _aiProjectGenerateAudio;
        set
        {
            if (SetProperty(ref _aiProjectGenerateAudio, value))
            {
                OnPropertyChanged(nameof(HasAiProjectMediaGenerationSelection));
                OnAiProjectCommandAvailabilityChanged();
            }
        }
    }

    public bool AiProjectGenerateCoverImage
    {
        get => _aiProjectGenerateCoverImage;
        set
        {
            if (SetProperty(ref _aiProjectGenerateCoverImage, value))
            {
                OnPropertyChanged(nameof(HasAiProjectMediaGenerationSelection));
                OnAiProjectCommandAvailabilityChanged();
            }
        }
    }

    public string AiProjectAudioModelId
    {
        // A blank stored id reads back as FishAudioDefaultVoiceId, and the setter stores that
        // default for blank input, so callers never see an empty id.
        get => string.IsNullOrWhiteSpace(_aiProjectAudioModelId)
            ? FishAudioDefaultVoiceId
            : _aiProjectAudioModelId;
        set => SetProperty(
            ref _aiProjectAudioModelId,
            string.IsNullOrWhiteSpace(value)
                ? FishAudioDefaultVoiceId
                : value.Trim());
    }

    public bool AiProjectReplaceGeneratedMedia
    {
        get => _aiProjectReplaceGeneratedMedia;
        set => SetProperty(ref _aiProjectReplaceGeneratedMedia, value);
    }

    public double AiProjectSceneGapSeconds
    {
        get => _aiProjectSceneGapSeconds;
        // The gap between scenes is kept between 0 and 4 seconds.
        set => SetProperty(ref _aiProjectSceneGapSeconds, Math.Clamp(value, 0.0, 4.0));
    }

    public double AiProjectSpeechSpeed
    {
        get => _aiProjectSpeechSpeed;
        // Speech speed is kept between 0.1 and 4.0, so 0 is stored as 0.1 and 6 as 4.0.
        set => SetProperty(ref _aiProjectSpeechSpeed, Math.Clamp(value, 0.1, 4.0));
    }

    /// <summary>
    /// True when at least one of the four media kinds is chosen for generation.
    /// </summary>
    public bool HasAiProjectMediaGenerationSelection =>
        AiProjectGenerateMusic ||
        AiProjectGenerateVideos ||
        AiProjectGenerateAudio ||
        AiProjectGenerateCoverImage;

    public string AiProjectAddButtonText => "Add to project";

    public IReadOnlyList<string> AiProjectSceneVideoSourceOptions =>
        AiProjectVideoSourceOptions.SceneOptions;

    public IReadOnlyList<string> AiProjectProjectVideoSourceOptions =>
        AiProjectVideoSourceOptions.ProjectOptions;

    public IReadOnlyList<string> AiProjectCoverImageReferenceOptions =>
        AiProjectCoverReferenceOptions.All;

    public IReadOnlyList<string> AiProjectVoiceAssignmentMethodOptions =>
        AiProjectVoiceAssignmentOptions.All;

    public bool IsAiProjectNotificationOpen
    {
        get => _isAiProjectNotificationOpen;
        private set => SetProperty(ref _isAiProjectNotificationOpen, value);
    }

    public string AiProjectNotificationTitle
    {
        get => _aiProjectNotificationTitle;
        private set => SetProperty(ref _aiProjectNotificationTitle, value);
    }

    public string AiProjectNotificationMessage
    {
        get => _aiProjectNotificationMessage;
        private set => SetProperty(ref _aiProjectNotificationMessage, value);
    }

    public bool IsAiProjectAddConfirmationOpen
    {
        get => _isAiProjectAddConfirmationOpen;
        private set => SetProperty(ref _isAiProjectAddConfirmationOpen, value);
    }

    public bool IsClearProjectConfirmationOpen
    {
        get => _isClearProjectConfirmationOpen;
        private set => SetProperty(ref _isClearProjectConfirmationOpen, value);
    }

    public bool IsAiProjectSceneEditorOpen
    {
        get => _isAiProjectSceneEditorOpen;
        private set => SetProperty(ref _isAiProjectSceneEditorOpen, value);
    }

    public bool IsAiProjectMessageEditorOpen
    {
        get => _isAiProjectMessageEditorOpen;
        private set => SetProperty(ref _isAiProjectMessageEditorOpen, value);
    }

    public bool IsAiProjectCatalogCandidatesOpen
    {
        get => _isAiProjectCatalogCandidatesOpen;
        private set => SetProperty(ref _isAiProjectCatalogCandidatesOpen, value);
    }

    public ICollectionView CaptionSynchronizationTextView { get; }

    public string CaptionSynchronizationTextSearch
    {
        get => _captionSynchronizationTextSearch;
        set
        {
            // Refreshing the view reapplies its filter to the new search text, and the invert
            // selection command is re-queried with it.
            if (SetProperty(ref _captionSynchronizationTextSearch, value))
            {
                CaptionSynchronizationTextView.Refresh();
                (InvertCaptionSynchronizationTextSelectionCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsCaptionSynchronizationOpen
    {
        get => _isCaptionSynchronizationOpen;
        private set => SetProperty(ref _isCaptionSynchronizationOpen, value);
    }

    public bool IsCaptionSynchronizationPlaying
    {
        get => _isCaptionSynchronizationPlaying;
        private set
        {
            // The play button caption follows the playing state.
            if (SetProperty(ref _isCaptionSynchronizationPlaying, value))
            {
                OnPropertyChanged(nameof(CaptionSynchronizationPlaybackButtonText));
            }
        }
    }

    public TimeSpan CaptionSynchronizationPosition
    {
        get => _captionSynchronizationPosition;
        private set
        {
            // The position label is raised together with the position.
            if (SetProperty(ref _captionSynchronizationPosition, value))
            {
                OnPropertyChanged(nameof(CaptionSynchronizationPositionLabel));
            }
        }
    }

    public CaptionSyncTextItem? ActiveCaptionSynchronizationText
    {
        get => _activeCaptionSynchronizationText;
        private set
        {
            // The current text display follows the active item.
            if (SetProperty(ref _activeCaptionSynchronizationText, value))
            {
                OnPropertyChanged(nameof(CaptionSynchronizationCurrentText));
            }
        }
    }

    /// <summary>
    /// When no item is active, the panel shows that every selected text has been marked.
    /// </summary>
    public string CaptionSynchronizationCurrentText =>
        ActiveCaptionSynchronizationText?.Text ?? "All selected texts are marked.";

    /// <summary>
    /// Formats as two-digit minutes, seconds and hundredths, with hundredths truncated: 1 minute
    /// 23.456 seconds shows as "01:23.45". Hours are not shown, so 1 hour 2 minutes shows as
    /// "02:00.00".
    /// </summary>
    public string CaptionSynchronizationPositionLabel =>
        CaptionSynchronizationPosition.ToString(@"mm\:ss\.ff");

    public string CaptionSynchronizationPlaybackButtonText =>
        IsCaptionSynchronizationPlaying ? "Pause" : "Play";

    /// <summary>
    /// Re-queries the voice library and voice preview commands, whose availability follows the
    /// add dialog, the preview text dialog and a running preview.
    /// </summary>
    private void RaiseVoiceLibraryCommandStateChanged()
    {
        (ConfirmVoiceLibraryAddCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (PlayVoiceLibraryPreviewCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (RegenerateVoiceLibraryPreviewCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (ConfirmVoicePreviewTextCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (PlayAiProjectPlanVoicePreviewCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }
}
