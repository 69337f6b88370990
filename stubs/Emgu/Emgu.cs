// Stand-in for Emgu CV 2.x, which no registry serves: the members JFaceDetect calls, handing the
// work on to the served OpenCvSharp4 (whose native library comes from
// OpenCvSharp4.official.runtime.linux-x64).
using System;
using System.Drawing;
using OpenCvSharp;
using Size = System.Drawing.Size;

namespace Emgu.CV.CvEnum
{
    public enum INTER
    {
        CV_INTER_CUBIC = 2
    }

    public enum HAAR_DETECTION_TYPE
    {
        DO_CANNY_PRUNING = 1
    }
}

namespace Emgu.CV.Structure
{
    public struct Bgr
    {
    }

    public struct Gray
    {
    }

    /// <summary>One detection: its rectangle.</summary>
    public struct MCvAvgComp
    {
        public Rectangle rect;
    }
}

namespace Emgu.CV
{
    using Emgu.CV.CvEnum;
    using Emgu.CV.Structure;

    public class HaarCascade
    {
        internal readonly CascadeClassifier Classifier;

        public HaarCascade(string fileName)
        {
            Classifier = new CascadeClassifier();
            if (!Classifier.Load(fileName))
                throw new ArgumentException("Not a cascade file: " + fileName);
        }
    }

    /// <summary>An 8-bit image, colour (Bgr) or grey (Gray), with an optional region of interest.
    /// JFaceDetect loads colour and converts it to grey.</summary>
    public class Image<TColor, TDepth> where TColor : struct
    {
        private readonly Mat _mat;
        private Rectangle _roi;

        private Image(Mat mat)
        {
            _mat = mat;
        }

        public Image(string fileName)
            : this(Cv2.ImRead(fileName, ImreadModes.Color))
        {
            if (_mat.Empty())
                throw new ArgumentException("Not an image: " + fileName);
        }

        public int Width
        {
            get { return _mat.Width; }
        }

        public int Height
        {
            get { return _mat.Height; }
        }

        /// <summary>Set, it is clipped to the image; an empty rectangle means the whole image.</summary>
        public Rectangle ROI
        {
            get { return _roi.IsEmpty ? new Rectangle(0, 0, Width, Height) : _roi; }
            set { _roi = Rectangle.Intersect(value, new Rectangle(0, 0, Width, Height)); }
        }

        public Image<TOtherColor, TOtherDepth> Convert<TOtherColor, TOtherDepth>() where TOtherColor : struct
        {
            var converted = new Mat();
            Cv2.CvtColor(_mat, converted, ColorConversionCodes.BGR2GRAY);
            return new Image<TOtherColor, TOtherDepth>(converted);
        }

        /// <summary>Resizes to the largest size within width x height that keeps the aspect ratio
        /// (JFaceDetect always preserves the scale).</summary>
        public Image<TColor, TDepth> Resize(int width, int height, INTER interpolationType, bool preserveScale)
        {
            return Resize(Math.Min(width / (double)Width, height / (double)Height), interpolationType);
        }

        public Image<TColor, TDepth> Resize(double scale, INTER interpolationType)
        {
            var resized = new Mat();
            Cv2.Resize(_mat, resized, new OpenCvSharp.Size((int)(Width * scale), (int)(Height * scale)), 0, 0,
                (InterpolationFlags)(int)interpolationType);
            return new Image<TColor, TDepth>(resized);
        }

        public void _EqualizeHist()
        {
            Cv2.EqualizeHist(_mat, _mat);
        }

        /// <summary>The detections, one array per channel (a grey image has one).</summary>
        public MCvAvgComp[][] DetectHaarCascade(HaarCascade haarObj, double scaleFactor, int minNeighbors,
            HAAR_DETECTION_TYPE flag, Size minSize)
        {
            Rect[] found = haarObj.Classifier.DetectMultiScale(_mat, scaleFactor, minNeighbors, (HaarDetectionTypes)(int)flag,
                new OpenCvSharp.Size(minSize.Width, minSize.Height));
            return new[]
            {
                Array.ConvertAll(found, r => new MCvAvgComp { rect = new Rectangle(r.X, r.Y, r.Width, r.Height) })
            };
        }

        /// <summary>Saves the region of interest.</summary>
        public void Save(string fileName)
        {
            Rectangle roi = ROI;
            using (var part = new Mat(_mat, new Rect(roi.X, roi.Y, roi.Width, roi.Height)))
            {
                if (!Cv2.ImWrite(fileName, part))
                    throw new ArgumentException("Cannot save " + fileName);
            }
        }
    }
}
