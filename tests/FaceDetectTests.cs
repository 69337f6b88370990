using System;
using System.IO;
using System.Runtime.InteropServices;
using Dalladex.FaceDetect;
using OpenCvSharp;
using Xunit;

namespace Dalladex.Tests
{
    /// <summary>A fact that is skipped on Arm, where no build of OpenCvSharp4's native runtime is served.</summary>
    public sealed class FaceFactAttribute : FactAttribute
    {
        public FaceFactAttribute()
        {
            if (RuntimeInformation.OSArchitecture == Architecture.Arm || RuntimeInformation.OSArchitecture == Architecture.Arm64)
                Skip = "No Arm build of OpenCvSharp4's native runtime (OpenCvSharp4.official.runtime.linux-x64) is served";
        }
    }

    /// <summary>
    /// Runs JFaceDetect on photos from Debian's python3-skimage package, which .ci/run unpacks into
    /// .photos/ at the top of the checkout: astronaut.png (a frontal portrait, 512 x 512) and brick.png
    /// (no face). The cascade is strict, so the portrait is first scaled (INTER_AREA) to sizes on
    /// which it finds the face: 460 x 460 (High, Medium and Low accuracy) and 770 x 770 (Auto, which scales a
    /// photo over 500 down to 300).
    /// </summary>
    public class FaceDetectTests
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "faces-" + Path.GetRandomFileName());

        public FaceDetectTests()
        {
            Directory.CreateDirectory(_folder);
        }

        private static string Photo(string name)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "DalladexAccessManager.sln")))
                dir = Path.GetDirectoryName(dir);
            return Path.Combine(dir, ".photos", "usr", "lib", "python3", "dist-packages", "skimage", "data", name);
        }

        private string Portrait(int size)
        {
            string file = Path.Combine(_folder, "astronaut" + size + ".png");
            using (Mat photo = Cv2.ImRead(Photo("astronaut.png")))
            using (var scaled = new Mat())
            {
                Cv2.Resize(photo, scaled, new Size(size, size), 0, 0, InterpolationFlags.Area);
                Cv2.ImWrite(file, scaled);
            }
            return file;
        }

        private static int[] Bounds(JFaceDetect faceDetect)
        {
            int left = -1, top = -1, width = -1, height = -1;
            faceDetect.GetCropBounds(ref left, ref top, ref width, ref height);
            return new[] { left, top, width, height };
        }

        [FaceFact]
        public void DetectFaceSavesCropOfRequestedRatio()
        {
            var faceDetect = new JFaceDetect();
            string crop = Path.Combine(_folder, "crop.png");

            Assert.True(faceDetect.DetectFace(Portrait(460), crop, 3, 0, 3)); // 4:5, small box, high accuracy

            int[] bounds = Bounds(faceDetect);
            Assert.Equal(new[] { 138, 24, 128, 161 }, bounds);
            using (Mat saved = Cv2.ImRead(crop))
            {
                Assert.Equal(128, saved.Width);
                Assert.Equal(161, saved.Height);
            }
        }

        [FaceFact]
        public void RatioAndBoxSizeSetTheCrop()
        {
            var faceDetect = new JFaceDetect();
            string portrait = Portrait(460);

            // The face box is 92 high; the medium box makes the crop twice that, small 1.75 times.
            foreach (var ratio in new[] { new[] { 0, 1, 1 }, new[] { 1, 2, 3 }, new[] { 2, 3, 4 }, new[] { 3, 4, 5 } })
            {
                Assert.True(faceDetect.DetectFace(portrait, null, ratio[0], 1, 3));
                Assert.Equal(new[] { (int)(184 * ratio[1] / (double)ratio[2]), 184 }, new[] { Bounds(faceDetect)[2], Bounds(faceDetect)[3] });
            }

            Assert.True(faceDetect.DetectFace(portrait, null, 0, 0, 3));
            Assert.Equal(161, Bounds(faceDetect)[3]);

            // The large box (3 times the face) reaches above the photo and is cut at its top.
            Assert.True(faceDetect.DetectFace(portrait, null, 0, 2, 3));
            Assert.Equal(new[] { 0, 242 }, new[] { Bounds(faceDetect)[1], Bounds(faceDetect)[3] });
        }

        [FaceFact]
        public void NoFaceOrNoImageReturnsFalseAndZeroBounds()
        {
            var faceDetect = new JFaceDetect();
            string notAnImage = Path.Combine(_folder, "note.png");
            File.WriteAllText(notAnImage, "not an image");

            Assert.False(faceDetect.DetectFace(Photo("brick.png"), Path.Combine(_folder, "brick-crop.png"), 3, 1, 3));
            Assert.Equal(new[] { 0, 0, 0, 0 }, Bounds(faceDetect));
            Assert.False(File.Exists(Path.Combine(_folder, "brick-crop.png")));
            Assert.False(faceDetect.DetectFace(notAnImage, null, 3, 1, 3));
        }

        [FaceFact]
        public void DownSampledDetectionIsMappedBackToFullImage()
        {
            var faceDetect = new JFaceDetect();

            // Low halves the photo, Medium takes a quarter off it and Auto scales 770 to 300; the
            // 1:1 small crop is about a third of the full photo wide once mapped back.
            foreach (var sizeAndAccuracy in new[] { new[] { 460, 1 }, new[] { 460, 2 }, new[] { 770, 0 } })
            {
                int size = sizeAndAccuracy[0];
                Assert.True(faceDetect.DetectFace(Portrait(size), null, 0, 0, sizeAndAccuracy[1]));
                int[] bounds = Bounds(faceDetect);
                Assert.InRange(bounds[2] / (double)size, 0.3, 0.4);
                Assert.InRange(bounds[0] + bounds[2], bounds[2], size);
                Assert.InRange(bounds[1] + bounds[3], bounds[3], size);
            }
        }
    }
}
