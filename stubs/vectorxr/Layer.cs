// Stand-in for VectorXR's OpenXR API layer (XR_APILAYER_DIENERTECH_VECTORXR.dll): a signed library
// that MIRINOR only finds through its manifest and checks by signature; it holds no layer code.
namespace DienerTech.VectorXR
{
    public static class Layer
    {
    }
}
