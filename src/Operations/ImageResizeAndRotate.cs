namespace Brarovia.Core.Operations;

/// <summary>Resize an image.</summary>
public sealed record ImageResize(ResizeSpec Spec) : Operation
{
    /// <summary>
    /// Image edits go to the image lane, while every video and audio edit uses the FFmpeg lane.
    /// </summary>
    public override WorkLane Lane => WorkLane.Image;

    public override string Verb => "Resizing";

    public override string Summary => "Resized to " + Spec.Describe();
}

/// <summary>Rotate an image by the given number of degrees.</summary>
public sealed record ImageRotate(int Degrees) : Operation
{
    public override WorkLane Lane => WorkLane.Image;

    public override string Verb => "Rotating";

    /// <summary>
    /// The degrees are shown exactly as given, so a negative angle appears with its sign.
    /// </summary>
    public override string Summary => $"Rotated {Degrees}°";
}
