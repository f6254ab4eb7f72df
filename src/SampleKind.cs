/*
 * Declares three values with no behaviour of their own.
 */
namespace PhraseLooper;

public enum SampleKind
{
    First,
    Second,
    Third
}
