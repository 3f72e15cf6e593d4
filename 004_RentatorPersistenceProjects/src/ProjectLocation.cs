/*
 * Pairs a studio project with the path of its project file and its folder.
 */
using Rentator.Core.Studio;

namespace Rentator.Persistence.Projects;

public sealed record ProjectLocation(StudioProject Project, string ProjectFilePath, string ProjectFolder);
