/*
 * Maps a raw failure message to a short code and a user-facing message by testing known message
 * prefixes in order, so the first matching prefix decides the result. Null input and unrecognized
 * messages both get R099, with slightly different text.
 */
using System;

namespace WKPmxAvatar;

internal static class RuntimeDiagnostics
{
  /// <summary>
  /// Pairs a code with display text; both fields are set once in the constructor.
  /// </summary>
  internal readonly struct Diagnostic
  {
    internal readonly string Code; internal readonly string Message;
    internal Diagnostic(string code,string message)
    {
      Code=code;
      Message=message;
    }
  }

  internal static Diagnostic Classify(string message)
  {
    if(message==null)return new Diagnostic("R099","Optional avatar operation unavailable; check local resources.");
    if(message.StartsWith("Native remote"))return new Diagnostic("R010","Native motion unavailable; using procedural motion. Check local motion assets.");
    // These two prefixes share R011, as do the two prefixes on R016.
    if(message.StartsWith("Assembly grips")||message.StartsWith("Assembly bind"))return new Diagnostic("R011","Assembly grips unavailable; retaining legacy grips. Check the local rig and grip resources.");
    if(message.StartsWith("Accepted disk"))return new Diagnostic("R012","Authored grips unavailable; retaining generic grips.");
    if(message.StartsWith("Animation disabled"))return new Diagnostic("R013","Animation disabled; original model restored.");
    if(message.StartsWith("Avatar selection"))return new Diagnostic("R014","Avatar selection unavailable; check the multiplayer version and local models.");
    if(message.StartsWith("Optional first person"))return new Diagnostic("R015","Optional hand replacement unavailable; original hand sprites retained.");
    if(message.StartsWith("Prompt crouch")||message.StartsWith("Optional pose"))return new Diagnostic("R016","Optional pose synchronization unavailable; check the multiplayer version.");
    if(message.StartsWith("Arm bones"))return new Diagnostic("R017","Arm bones missing; arm IK disabled for this model.");
    // Fallback for any message that matches none of the prefixes above; the null case returns
    // earlier because calling StartsWith on a null string would throw.
    return new Diagnostic("R099","Optional avatar operation unavailable; check local resources and model compatibility.");
  }
}
