using System;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;

using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Dalladex.FaceDetect
{
    enum ZalnoDorAccuracy
    {
        TelnerenFdAccAuto,
        TelnerenFdAccLow,
        TelnerenFdAccMedium,
        TelnerenFdAccHigh
    };

    enum ZalnoDorCropBoxSize
    {
        TelnerenFdCbsSizeSmall,
        TelnerenFdCbsSizeMedium,
        TelnerenFdCbsSizeLarge
    }

    enum ZalnoDorWidthToHeightRatio
    {
        TelnerenFdWthr1X1,
        TelnerenFdWthr2X3,
        TelnerenFdWthr3X4,
        TelnerenFdWthr4X5
    }

    [Guid("36E8331D-8530-447d-855C-6AD283FE9634")]
    [ComVisible(true)]
    public interface IFaceDetect
    {
        bool DetectFace(string sourceFile, string destFile, Int32 widthToHeight, Int32 boxSize, Int32 accuracy);
        bool GetCropBounds(ref Int32 left, ref Int32 top, ref Int32 width, ref Int32 height);
    };

    [Guid("12D1EB0F-3E39-4848-8EC8-6A9BC319B08F")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class JFaceDetect : IFaceDetect
    {
        private const double AutoSelectDownSample = 0.0;

        private Rectangle _detectedFace;
        private String _cascadeFileName;

        // destructor
        ~JFaceDetect()
        {
            // The finalizer removes a cascade file left behind when detection returned between
            // creation and deletion.
            DeleteCascadeFile();
        }

        public bool GetCropBounds(ref Int32 left, ref Int32 top, ref Int32 width, ref Int32 height)
        {
            // These values are only meaningful after a successful DetectFace. The method returns
            // true even when no face was found.
            left = _detectedFace.Left;
            top = _detectedFace.Top;
            width = _detectedFace.Width;
            height = _detectedFace.Height;
            return true;
        }

        // main face detection function
        public bool DetectFace(string sourceFile, string destFile, Int32 widthToHeight, Int32 boxSize, Int32 accuracy)
        {
            double ratioX = 0.0;
            double ratioY = 0.0;
            double scale = 0.0;
            double downSampleFactor = 0.0;
            bool downSample = false;

            // configure detection parameters
            SetWidthToHeightRatio((ZalnoDorWidthToHeightRatio)widthToHeight, ref ratioX, ref ratioY);
            SetCropBoxSize((ZalnoDorCropBoxSize)boxSize, ref scale);
            SetDownSampleOption((ZalnoDorAccuracy)accuracy, ref downSample, ref downSampleFactor);

            // clear detected face rectangle
            _detectedFace = new Rectangle();

            // attempt to load the source file
            Image<Bgr, Byte> source;
            try
            {
                source = new Image<Bgr, Byte>(sourceFile);
            }
            catch
            {
                return false;
            }

            Image<Gray, Byte> grayscale = source.Convert<Gray, Byte>();

            if (downSample)
            {
                // AutoSelectDownSample (0.0) is the Auto marker, not a scale. Passing it to Resize
                // would give an empty image.
                if (downSampleFactor == AutoSelectDownSample)
                {
                    // Auto-select the downsampling ratio
                    if (Math.Max(grayscale.Width, grayscale.Height) > 500)
                    {
                        // Keeps the aspect ratio, so 300 x 300 is an upper bound: a 1000 x 600
                        // image becomes 300 x 180. Images whose longer side is 500 or less are not
                        // resized, so the rescale below sees a ratio of 1.
                        grayscale = grayscale.Resize(300, 300, INTER.CV_INTER_CUBIC, true); // 300 x 300 as larger size gives better accuracy
                    }
                }
                else
                {
                    grayscale = grayscale.Resize(downSampleFactor, INTER.CV_INTER_CUBIC);
                }
            }

            grayscale._EqualizeHist();

            // create cascadefile on the temp directory, since we must pass a fileName to the HaarCascade constructor
            if (!CreateCascadeFile()) return false;

            HaarCascade cascade;
            try
            {
                // The cascade is loaded from the temporary file, so CreateCascadeFile must finish
                // before this line and DeleteCascadeFile must wait until after it.
                cascade = new HaarCascade(_cascadeFileName);
            }
            catch
            {
                return false;
            }

            // delete the cascadeFile; no need for it any more
            DeleteCascadeFile();

            MCvAvgComp[][] detectedFaces = grayscale.DetectHaarCascade(
                cascade, 1.1, 5,
                Emgu.CV.CvEnum.HAAR_DETECTION_TYPE.DO_CANNY_PRUNING,
                new Size(20, 20));

            // When no face is found, false is returned and _detectedFace stays the empty rectangle
            // set above, so GetCropBounds then reports zeros.
            if (detectedFaces[0].Length == 0) return false;

            // Only the first detection is used, even when several faces are found. The outer index
            // 0 is the single channel of the grayscale image.
            MCvAvgComp detectedFace = detectedFaces[0][0];

            // If downsampling, adjust for the ratio in the detected rectangle
            if (downSample)
            {
                // A single ratio from the widths is used for both axes, which holds because every
                // resize above keeps the aspect ratio. For example, 1000 wide downsampled to 300
                // gives about 3.33, so a face at x = 60 maps back to x = 200.
                double downSampleRatio = source.Width / (double)grayscale.Width;
                detectedFace.rect.X = Math.Max((int)(detectedFace.rect.X * downSampleRatio), 0);
                detectedFace.rect.Y = Math.Max((int)(detectedFace.rect.Y * downSampleRatio), 0);
                detectedFace.rect.Width = Math.Min((int)(detectedFace.rect.Width * downSampleRatio), source.Width);
                detectedFace.rect.Height = Math.Min((int)(detectedFace.rect.Height * downSampleRatio), source.Height);
            }

            // crop to the face and save
            source.ROI = CropToFace(
                detectedFace,
                ratioX, ratioY,
                0.0, 0.0, scale);

            // A null destFile skips saving but still records the crop bounds.
            if (destFile != null) source.Save(destFile);

            // Read back from ROI after assignment, so this holds whatever rectangle the image
            // accepted, not necessarily the raw CropToFace result.
            _detectedFace = new Rectangle(source.ROI.Left, source.ROI.Top, source.ROI.Width, source.ROI.Height);			
			
            return true;
        }

        private bool CreateCascadeFile()
        {
            try
            {
                DeleteCascadeFile();
                // Each call makes a new temporary file. The delete before it removes the previous
                // one, if any, so only one file is tracked at a time.
                _cascadeFileName = Path.GetTempFileName();
                FileStream outputFile = new FileStream(_cascadeFileName, FileMode.OpenOrCreate, FileAccess.Write);
                StreamWriter outputFileWriter = new StreamWriter(outputFile);
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                if (asm == null) return false;
                // The resource name must match the project's default namespace plus the file name.
                // If the stream is missing, the exception is caught below and the method returns
                // false.
                StreamReader cascadeDataFile = new StreamReader(asm.GetManifestResourceStream(@"Dalladex.FaceDetect.haarcascade_frontalface_alt_tree.xml"));
                outputFileWriter.Write(cascadeDataFile.ReadToEnd());
                cascadeDataFile.Close();
                outputFileWriter.Close();
                outputFile.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private void DeleteCascadeFile()
        {
            try
            {
                if (!String.IsNullOrEmpty(_cascadeFileName)) File.Delete(_cascadeFileName);                
            }
                // ignore errors caused even if file was not actually deleted
            catch (Exception)
            {
            }

            // clear the stored cascade file name
            _cascadeFileName = String.Empty;  
        }

        // ratioX:ratioY is the required width:height ratio
        // height = faceBox height * (1 + scale); width follows from the ratio
        // offsetX and offsetY produces another scale factor
        static Rectangle CropToFace(MCvAvgComp faceBox, double ratioX, double ratioY, double offsetX, double offsetY, double scale)
        {
            Rectangle result = new Rectangle();
            // For 4:5 this is 0.8, so a 100 pixel face box with scale 1.0 gives a crop 200 high
            // and 160 wide.
            double ratio = ratioX / ratioY;
            
            // fit box length
            result.Height = (int)Math.Floor(faceBox.rect.Height * (1 + scale));
            // fit box width based on ratio
            result.Width = (int)(result.Height * ratio);

            // we now have a crop area with the required width:height ratio
            // and which is scaled based on the face size by the scale factor
            // all we need to do now is position it 
            // do this by locating the center of the result on the center of the face
            // and then offset
            result.X = faceBox.rect.X - (result.Width - faceBox.rect.Width) / 2;
            // Centres the crop on the face. With the 200 x 160 crop around a 100 x 100 face at
            // (300, 300), X = 300 - 30 = 270 and Y = 300 - 50 = 250, so X or Y can go negative for
            // faces near the edge.
            result.Y = faceBox.rect.Y - (result.Height - faceBox.rect.Height) / 2;

            // offset
            result.X = (int)Math.Floor(result.X * (1 + offsetX));
            // With offsets of 0.0, as the only caller passes, this leaves X and Y unchanged.
            // Non-zero offsets scale the position by (1 + offset) and are not added to it.
            result.Y = (int)Math.Floor(result.Y * (1 + offsetY));

            // clip to zero
            if ((result.X + result.Width) < 0)
            {
                // Only a crop lying wholly left of the image is collapsed. A crop that merely
                // starts at a negative X keeps its position and width.
                result.X = 0;
                result.Width = 0;				
            }

            if ((result.Y + result.Height) < 0)
            {
                result.Y = 0;
                result.Height = 0;				
            }						

            return result;
        }

        /// <summary>
        /// Values outside the enum fall back to 4:5, because the casts in DetectFace accept any
        /// integer.
        /// </summary>
        private static void SetWidthToHeightRatio(ZalnoDorWidthToHeightRatio ratio, ref double ratioX, ref double ratioY)
        {
            switch (ratio)
            {
                case ZalnoDorWidthToHeightRatio.TelnerenFdWthr1X1:
                    ratioX = 1;
                    ratioY = 1;
                    break;
                case ZalnoDorWidthToHeightRatio.TelnerenFdWthr2X3:
                    ratioX = 2;
                    ratioY = 3;
                    break;
                case ZalnoDorWidthToHeightRatio.TelnerenFdWthr3X4:
                    ratioX = 3;
                    ratioY = 4;
                    break;
                case ZalnoDorWidthToHeightRatio.TelnerenFdWthr4X5:
                default:
                    ratioX = 4;
                    ratioY = 5;
                    break;
            }
        }

        /// <summary>
        /// scale is the extra height added to the face box: Small gives 1.75x, Medium gives 2x and
        /// Large gives 3x the face height.
        /// </summary>
        private static void SetCropBoxSize(ZalnoDorCropBoxSize boxSize, ref double scale)
        {
            switch (boxSize)
            {
                case ZalnoDorCropBoxSize.TelnerenFdCbsSizeSmall:
                    scale = 0.75;
                    break;
                case ZalnoDorCropBoxSize.TelnerenFdCbsSizeLarge:
                    scale = 2.0;
                    break;
                case ZalnoDorCropBoxSize.TelnerenFdCbsSizeMedium:
                default:
                    scale = 1.0;
                    break;
            }
        }

        /// <summary>
        /// Low halves the image and Medium takes a quarter off it, so Medium works on the larger
        /// image. High is the only option that never downsamples.
        /// </summary>
        private static void SetDownSampleOption(ZalnoDorAccuracy accuracy, ref bool downSample, ref double downSampleFactor)
        {
            switch (accuracy)
            {
                case ZalnoDorAccuracy.TelnerenFdAccLow:
                    downSample = true;
                    downSampleFactor = 0.5;
                    break;
                case ZalnoDorAccuracy.TelnerenFdAccMedium:
                    downSample = true;
                    downSampleFactor = 0.75;
                    break;
                case ZalnoDorAccuracy.TelnerenFdAccHigh:
                    downSample = false;
                    break;
                case ZalnoDorAccuracy.TelnerenFdAccAuto:
                default:
                    downSample = true;
                    downSampleFactor = AutoSelectDownSample;
                    break;
            }
        }
    }
}
