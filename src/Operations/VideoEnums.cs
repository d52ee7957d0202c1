/*
 * Enumerations naming video output targets, codecs, containers, encoder speeds and size-selection
 * methods.
 */
namespace Brarovia.Core.Operations;

public enum VideoTarget { Mp4H264, WebmVp9 }

public enum VideoCodec { H264, H265, Av1, Vp9 }
public enum VideoContainer { Mp4, Mkv, WebM }
public enum EncoderSpeed { Faster, Medium, Slower }
public enum SizeMethod { Quality, TargetSize, Percent }
