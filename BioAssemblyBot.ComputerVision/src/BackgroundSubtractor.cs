using System;

namespace BioAssemblyBot.ComputerVision.OpenCV
{
    /// <summary>
    /// Per-pixel Gaussian background model. Apply marks a pixel foreground (255) when its squared
    /// colour distance from the learned mean exceeds sensitivity times the learned variance.
    /// A negative learning rate learns at 1/min(frames, history); zero leaves the model as it is.
    /// </summary>
    public sealed class BackgroundSubtractor
    {
        /// <summary>
        /// The variance is clamped to [4, 75], so a pixel's threshold on squared distance always
        /// lies between 4 and 75 times the sensitivity. With sensitivity 16, that is 64 to 1200.
        /// </summary>
        private const float VarianceInitial = 15f;
        private const float VarianceMinimum = 4f;
        private const float VarianceMaximum = 75f;

        private readonly int history;
        private readonly double sensitivity;
        private float[] mean;
        private float[] variance;
        private int frames;
        private int width, height, channels;

        public BackgroundSubtractor(int history, double sensitivity)
        {
            // A history of at least 1 keeps 1/min(frames + 1, history) from dividing by zero.
            this.history = Math.Max(1, history);
            this.sensitivity = sensitivity;
        }

        public void Reset()
        {
            mean = null;
            variance = null;
            frames = 0;
        }

        public void Apply(Mat input, Mat foregroundMask, double learningRate)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (foregroundMask == null) throw new ArgumentNullException(nameof(foregroundMask));

            // A change of size or channel count rebuilds the model from this frame. That frame
            // then equals its own mean, so its mask is all zero.
            if (mean == null || width != input.Width || height != input.Height || channels != input.Channels)
            {
                width = input.Width;
                height = input.Height;
                channels = input.Channels;
                mean = new float[input.Data.Length];
                variance = new float[width * height];
                for (int i = 0; i < mean.Length; i++) mean[i] = input.Data[i];
                for (int i = 0; i < variance.Length; i++) variance[i] = VarianceInitial;
                frames = 0;
            }

            // With history 100 and a negative rate, alpha is 1 on the first frame, 0.1 on the
            // tenth and 0.01 from the hundredth on.
            float alpha = learningRate < 0 ? 1f / Math.Min(frames + 1, history) : (float)learningRate;
            var output = new Mat();
            output.Create(width, height, 1);
            byte[] data = input.Data;

            for (int p = 0; p < variance.Length; p++)
            {
                float d2 = 0;
                int o = p * channels;
                for (int c = 0; c < channels; c++)
                {
                    float d = data[o + c] - mean[o + c];
                    d2 += d * d;
                }

                // The test uses the model from before this frame's update.
                output.Data[p] = d2 > sensitivity * variance[p] ? (byte)255 : (byte)0;

                if (alpha > 0)
                {
                    for (int c = 0; c < channels; c++)
                    {
                        mean[o + c] += alpha * (data[o + c] - mean[o + c]);
                    }
                    // The variance tracks the per-channel mean of d2, while the test uses the
                    // summed d2. With 3 channels each off by 5, d2 is 75 and the variance moves
                    // toward 25.
                    float v = variance[p] + alpha * (d2 / channels - variance[p]);
                    variance[p] = Math.Max(VarianceMinimum, Math.Min(VarianceMaximum, v));
                }
            }

            // Only frames that learn are counted.
            if (alpha > 0) frames++;
            foregroundMask.Assign(output);
        }
    }
}
