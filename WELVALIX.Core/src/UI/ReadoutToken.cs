/*
 * Immutable pair of a token kind and its text, emitted by the readout tokenizer.
 */
namespace WELVALIX.Core.UI;

public readonly record struct ReadoutToken(ReadoutTokenKind Kind, string Text);
