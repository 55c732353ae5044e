using System.Linq;
using BioAssemblyBot.ComputerVision.OpenCV;
using MathNet.Spatial.Euclidean;
using Xunit;

public class ToolTipImageTests
{
    private const int W = 120, H = 100;
    private const int Dark = 0x141414, Blue = 0x2828DC, White = 0xFFFFFF;

    /// <summary>A dark frame with one 40x40 blue marker at (5, 5) and, when tipY is given, a white
    /// bar 11 wide coming from the top edge down to (60, tipY).</summary>
    private static Mat Frame(int? tipY)
    {
        var pixels = new int[W * H];
        for (int y = 0; y < H; y++)
        for (int x = 0; x < W; x++)
        {
            bool marker = x >= 5 && x < 45 && y >= 5 && y < 45;
            bool tool = tipY.HasValue && x >= 55 && x <= 65 && y <= tipY.Value;
            pixels[y * W + x] = tool ? White : marker ? Blue : Dark;
        }
        var mat = new Mat();
        OpenCVFunctions.imdecode(pixels, W, H, mat);
        return mat;
    }

    [Fact]
    public void TheToolIsWhatDiffersFromTheLearnedBackgroundAndItsLowestPointIsTheTip()
    {
        var subtractor = new BackgroundSubtractor(2, 16);
        var mask = new Mat();
        subtractor.Apply(Frame(null), mask, -1);
        subtractor.Apply(Frame(null), mask, -1);
        subtractor.Apply(Frame(70), mask, 0);

        var eroded = new Mat();
        var opened = new Mat();
        OpenCVFunctions.erode(mask, eroded);
        OpenCVFunctions.dilate(eroded, opened);
        var contour = OpenCVFunctions.findContours(opened).Single();

        var bottom = contour.Aggregate((a, b) => a.Y > b.Y ? a : b);
        Assert.Equal(70, bottom.Y);
        Assert.Equal(60, contour.Where(p => p.Y == 70).Average(p => p.X));
        // Every border pixel of the 11 x 71 bar, traced around: area of the outline polygon.
        Assert.Equal(2 * (10 + 70), contour.Length);
        Assert.Equal(10 * 70, OpenCVFunctions.contourArea(contour));

        // Left at rate 0 the model does not take the tool in; learning makes it background.
        subtractor.Apply(Frame(70), mask, 0);
        Assert.Equal(11 * 71, Count(mask));
        for (int i = 0; i < 6; i++) subtractor.Apply(Frame(70), mask, -1);
        Assert.Equal(0, Count(mask));
    }

    [Fact]
    public void BlueMarkersAreFoundByAreaAndFlippingMirrorsThem()
    {
        var frame = Frame(70);
        Assert.Equal(new[] { new Point2D(24.5, 24.5) }, OpenCVFunctions.findBlobs(frame, 1500, 50000));
        Assert.Empty(OpenCVFunctions.findBlobs(frame, 1700, 50000));

        var flipped = new Mat();
        OpenCVFunctions.flip(frame, flipped, 1);
        Assert.Equal(new[] { new Point2D(W - 1 - 24.5, 24.5) }, OpenCVFunctions.findBlobs(flipped, 1500, 50000));

        var cropped = new Mat();
        OpenCVFunctions.centeredCrop(frame, 60, 50, cropped);
        var bytes = new byte[60 * 50 * 3];
        cropped.CopyTo(bytes);
        // (30, 25) to (89, 74) of the frame: its row 0 is frame row 25, column 25..35 the white bar.
        Assert.Equal(255, bytes[25 * 3]);
        Assert.Equal(0x14, bytes[24 * 3]);
    }

    private static int Count(Mat mask)
    {
        var bytes = new byte[W * H];
        mask.CopyTo(bytes);
        return bytes.Count(b => b != 0);
    }
}
