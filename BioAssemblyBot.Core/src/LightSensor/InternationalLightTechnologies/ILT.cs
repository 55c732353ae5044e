/*
 * Adapts the light sensor interface to one LightSensorController created with this class's static
 * identifier string, and passes irradiance reads and parameter requests straight through to that
 * controller.
 */
using BioAssemblyBot.Core.LightSensor.Controller;

namespace BioAssemblyBot.Core.LightSensor.InternationalLightTechnologies
{
    public class ILT : ILightSensor
    {
        #region Constructor

        readonly LightSensorController _lightSensorController;

        public ILT()
        {
            // The controller is keyed by the same static Identifier that LightSensorHelper
            // compares against when choosing which sensor to build.
            _lightSensorController = new LightSensorController(Identifier);
        }

        #endregion

        #region Properties 

        public static string Identifier => "ILT";

        #endregion

        #region Methods 

        public float? GetIrradiance()
        {
            return _lightSensorController.ReadIrradiance();
        }

        public LightSensorParameters GetParameters()
        {
            return _lightSensorController.GetParameters();
        }

        #endregion
    }
}
