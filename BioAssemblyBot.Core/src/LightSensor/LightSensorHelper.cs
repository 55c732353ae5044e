/*
 * Maps a configured sensor identifier to a sensor instance. Only the ILT identifier is recognized,
 * and any other value throws instead of returning null.
 */
using System;
using BioAssemblyBot.Core.LightSensor.InternationalLightTechnologies;

namespace BioAssemblyBot.Core.LightSensor
{
    public static class LightSensorHelper
    {
        public static ILightSensor Create(string identifier)
        {
            // check to see which light sensor needs to be created
            if (identifier.Equals(ILT.Identifier))
            {
                return new ILT();
            }

            throw new InvalidOperationException("Your specified identifier: " + identifier + " is not recognized as a supported light sensor type. Please check your BayInfo.json file.");
        } 
    }
}
