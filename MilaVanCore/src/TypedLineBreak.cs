/*
 * Two line-break choices; ShiftEnter comes first, so it is the default value.
 */
namespace MilaVan.Core;

public enum TypedLineBreak { ShiftEnter, Enter }
