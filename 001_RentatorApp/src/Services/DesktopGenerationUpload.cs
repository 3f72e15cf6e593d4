/*
 * Describes an upload by file name and byte count; the content type defaults to generic binary.
 */
namespace Rentator.App.Services;

public sealed record DesktopGenerationUpload(string FileName, long Bytes, string ContentType = "application/octet-stream");
