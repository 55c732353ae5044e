/*
 * Attribute carrying Manufacturer and Model strings that can tag a type or member.
 */
using System;

namespace Calbetor.Hardware.MotorController.Devices
{
    public class GantryMotorControllerOptionsAttribute : Attribute
    {
        public string Manufacturer { get; set; }
        public string Model { get; set; }
    }
}
