using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Calbetor.Hardware.TissueGripper.Core.Models;
using Calbetor.Hardware.TissueGripper.Core.Models.Requests;
using Calbetor.Hardware.TissueGripper.Core.Models.Responses;

using log4net;

using Newtonsoft.Json;

namespace BioAssemblyBot.Core.Orchestration.TissueAssembly
{
    /// <summary>
    /// Client can be used to communicate with the GPU inference service which hosts the machine learning models.
    /// </summary>
    /// <remarks>
    /// GPU models are the "slow" alternatives to the CPU OpenVision computer vision tools.
    /// </remarks>
    public sealed class TissueAssemblyInferenceClient
    {
        #region Fields

        /// <summary>
        /// Logger is named after the declaring type.
        /// </summary>
        private readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        private readonly HttpClient httpClient;
        private readonly Uri inferenceServiceBaseUri;
        private readonly Uri alignPickUpBoreUri;
        private readonly Uri captureToolCameraUri;
        private readonly Uri captureStageCameraUri;

        #endregion

        #region Constructors

        /// <summary>
        /// Level 1 parameterized constructor
        /// </summary>
        /// <param name="inferenceServiceBaseUri">Base URI to the REST API where the GPU inference service is hosted.</param>
        public TissueAssemblyInferenceClient(Uri inferenceServiceBaseUri)
        {
            // Each client instance owns its own HttpClient, created once and reused for every
            // request.
            this.httpClient = new HttpClient();

            this.inferenceServiceBaseUri = inferenceServiceBaseUri ?? throw new ArgumentNullException(nameof(inferenceServiceBaseUri));
            // The paths start with "/", so they replace any path on the base URI and resolve
            // against its host root.
            this.alignPickUpBoreUri = new Uri(inferenceServiceBaseUri, "/align-bore");
            this.captureToolCameraUri = new Uri(inferenceServiceBaseUri, "/close-camera/image");
            this.captureStageCameraUri = new Uri(inferenceServiceBaseUri, "/stage-camera/image");
        }

        #endregion

        #region Methods

        /// <summary>
        /// Captures an image from the tissue assembly machine's close-mounted tool camera.
        /// </summary>
        public async Task<byte[]> CaptureToolCameraImage(CancellationToken cancelToken = default)
        {
            this.log.Info("Attempting to capture an image from the tool camera.");

            var response = await this.httpClient.GetAsync(this.captureToolCameraUri, cancelToken);
            // A non-success status throws HttpRequestException before the body is read, so callers
            // never receive an error body as image bytes.
            response.EnsureSuccessStatusCode();

            // Returns the raw response body with no format check.
            var responseContent = await response.Content.ReadAsByteArrayAsync();
            return responseContent;
        }

        /// <summary>
        /// Captures an image from the tissue assembly machine's thermocycler-mounted wellplate camera.
        /// </summary>
        public async Task<byte[]> CaptureStageCameraImage(CancellationToken cancelToken = default)
        {
            this.log.Info("Attempting to capture an image from the stage camera.");

            var response = await this.httpClient.GetAsync(this.captureStageCameraUri, cancelToken);
            response.EnsureSuccessStatusCode();

            var responseContent = await response.Content.ReadAsByteArrayAsync();
            return responseContent;
        }

        /// <summary>
        /// Returns the state of a computer vision algorithm used to steady the tip gripper over the bore to pick up a component.
        /// </summary>
        public async Task<BoreAlignmentResults> GetPickUpBoreAlignmentResultsAsync(CancellationToken cancelToken = default)
        {
            this.log.Info("Sending request to get bore alignment results.");

            // IncludeImage is false, so the request asks for alignment results only.
            var request = JsonConvert.SerializeObject(new GetBoreAlignmentRequest()
            {
                Action = BoreAlignmentContext.PICKUP,
                IncludeImage = false
            });

            var response = await this.httpClient.PostAsync(this.alignPickUpBoreUri, new StringContent(request, Encoding.UTF8, "application/json"), cancelToken);
            response.EnsureSuccessStatusCode();
            var responseContent = await response.Content.ReadAsStringAsync();
            var results = JsonConvert.DeserializeObject<BoreAlignmentResults>(responseContent);

            return results;
        }

        /// <summary>
        /// Returns the state of a computer vision algorithm used to steady the tip gripper over the bore to place a component.
        /// </summary>
        public async Task<BoreAlignmentResults> GetPlacementBoreAlignmentResultsAsync(CancellationToken cancelToken = default)
        {
            this.log.Info("Sending request to get bore alignment results.");

            var request = JsonConvert.SerializeObject(new GetBoreAlignmentRequest()
            {
                Action = BoreAlignmentContext.DROPOFF,
                IncludeImage = false
            });

            // Pick-up and drop-off both post to the same align-bore endpoint; only the Action
            // value in the body tells them apart.
            var response = await this.httpClient.PostAsync(this.alignPickUpBoreUri, new StringContent(request, Encoding.UTF8, "application/json"), cancelToken);
            response.EnsureSuccessStatusCode();
            var responseContent = await response.Content.ReadAsStringAsync();
            // An empty or "null" body deserializes to null, which is returned to the caller
            // unchecked.
            var results = JsonConvert.DeserializeObject<BoreAlignmentResults>(responseContent);

            return results;
        }

        /// <summary>
        /// Returns the processed image of the drop-off bore analysis (colony detection), for the
        /// diagnostic files written while placing.
        /// </summary>
        public async Task<byte[]> GetColonyDetectionDiagnosticImageAsync(CancellationToken cancelToken = default)
        {
            this.log.Info("Sending request to get the bore alignment diagnostic image.");

            // IncludeImage is true, so the reply carries the processed image beside the results.
            var request = JsonConvert.SerializeObject(new GetBoreAlignmentRequest()
            {
                Action = BoreAlignmentContext.DROPOFF,
                IncludeImage = true
            });

            var response = await this.httpClient.PostAsync(this.alignPickUpBoreUri, new StringContent(request, Encoding.UTF8, "application/json"), cancelToken);
            response.EnsureSuccessStatusCode();
            var responseContent = await response.Content.ReadAsStringAsync();
            var results = JsonConvert.DeserializeObject<GetBoreAlignmentResponse>(responseContent);

            return results?.ImageData;
        }

        #endregion

    }
}
