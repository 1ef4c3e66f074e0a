/*
 * One enum of abbreviation problem kinds, with None for no problem.
 */
namespace MilaVan.Core;

public enum AbbreviationProblem { None, TooShort, TooLong, HasSpace, Duplicate }
