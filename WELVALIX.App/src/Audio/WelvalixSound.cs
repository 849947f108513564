/*
 * The cue sounds the test flow plays, each bundled as a .wav under Assets/Sounds.
 */
namespace WELVALIX.App.Audio;

public enum WelvalixSound { CaptureSignature, CaptureComplete, TestGood, TestBad }
