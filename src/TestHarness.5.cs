namespace SonsVR;

internal static partial class TestHarness
{
}
