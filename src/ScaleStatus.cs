/*
 * Defines the states a scale can report, from a normal reading to faults and needed recalibration.
 */
using System;
using Newtonsoft.Json;

namespace HorizonShippingApp
{
	/// <summary>
	/// JSON carries member names such as "OVERWEIGHT" instead of numbers, so reordering members
	/// leaves JSON unchanged.
	/// </summary>
	[JsonConverter( typeof( Newtonsoft.Json.Converters.StringEnumConverter ) )]
	[Serializable()]
	public enum ScaleStatus { OK, NOT_CONNECTED, UNABLE_TO_OPEN, FAULT, OVERWEIGHT, UNDER_ZERO, REQUIRES_CALIBRATION, REQUIRES_REZEROING, UNKNOWN };
}
