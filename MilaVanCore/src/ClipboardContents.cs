/*
 * Two enums for clipboard recording; ClipSkip's three reasons reappear by name in ClipRecorded.
 */
namespace MilaVan.Core;

public enum ClipRecorded { Added, Repeated, Concealed, Unsupported, TooLarge, Locked, Inactive, Unchanged }
public enum ClipSkip { None, Concealed, Unsupported, TooLarge }
