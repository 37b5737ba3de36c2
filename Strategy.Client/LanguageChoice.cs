/*
 * Lists the translation options: automatic selection, English or Czech.
 */
namespace Strategy.Client;

/// <summary>Translation selection.</summary>
public enum LanguageChoice
{
    Automatic,
    English,
    Czech,
}
