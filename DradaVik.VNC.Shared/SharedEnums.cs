namespace DradaVik.VNC.Shared;

// The connect options' enums. Each keeps the numbers of the VNC library's enum of the same meaning
// (the worker casts them across); the names differ from the library's, since the worker's files
// import both namespaces.

public enum VncColorDepth
{
    BitsPerPixel6 = 0,
    BitsPerPixel8 = 1,
    BitsPerPixel16 = 2,
    BitsPerPixel24 = 3,
}

public enum VncInputMode
{
    Default = 0,
}

public enum VncAppleSessionEncryptionMode
{
    Default = 0,
}

/// <summary>RFB encoding numbers.</summary>
public enum VncFrameEncoding
{
    Raw = 0,
    CopyRect = 1,
}

public enum VncSessionMode
{
    Default = 0,
}
