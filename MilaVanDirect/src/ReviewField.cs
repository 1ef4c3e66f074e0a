namespace MilaVan.Direct;

/// <summary>Which field a validation message belongs under.</summary>
public enum ReviewField { Rating, Name, Text, Other }
