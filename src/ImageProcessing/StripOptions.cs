namespace DalveTro.ImageProcessing;

/// <summary>How the 2" strip sits on the picture: not at all, over it, or beside it at either end.</summary>
public enum StripOverlayMode
{
    None,
    Cover,
    DockStart,
    DockEnd
}

/// <summary>Where the strip's text stands along the strip.</summary>
public enum StripTextLocation
{
    Start,
    Center,
    End
}

/// <summary>The corner that takes the order text.</summary>
public enum OrderTextPlacement
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
}
