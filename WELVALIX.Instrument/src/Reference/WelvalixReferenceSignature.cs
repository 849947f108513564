namespace WELVALIX.Instrument.Reference;

/// <summary>
/// One reference signature: a named, described I-V trace used as a static legend for the
/// user to learn what each parameter-varying signature curve should look like.
/// </summary>
public sealed record WelvalixReferenceSignature(string Name, string Category,
                                           string Description, double[] V, double[] I)
{
}
