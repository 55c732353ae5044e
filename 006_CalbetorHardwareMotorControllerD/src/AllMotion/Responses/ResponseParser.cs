using System;
using System.IO;
using System.Text;

namespace Calbetor.Hardware.MotorController.Devices.AllMotion.Responses
{
	/// <summary>
	/// Parses reply frames laid out as one leading byte, an ASCII address digit, a status byte, an
	/// ASCII payload and one trailing byte.
	/// </summary>
	public static class ResponseParser
	{
		private const int StandardResponsePrefixLength = 3;
		private const int StandardResponseSuffixLength = 1;

		public static string ParseFirmwareInfo(byte[] responseBuffer, int responseIndex, int responseLength)
		{
			// The header is parsed first, so a frame that is too short or has a bad address fails
			// before the payload length is checked.
			ParseStandardResponse(responseBuffer, responseIndex, responseLength);
			// The payload parsers need at least four bytes. With exactly four the payload is
			// empty.
			if (responseLength < 4)
			{
				string text = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, text));
			}
			// Example: with length 8 the payload is bytes 3 to 6 (8 - 3 - 1 = 4 bytes). The
			// trailing byte is never part of it.
			string result = Encoding.ASCII.GetString(responseBuffer, responseIndex + StandardResponsePrefixLength, responseLength - StandardResponsePrefixLength - StandardResponseSuffixLength);
			return result;
		}

		public static DigitalInputsResponse ParseDigitalInputs(byte[] responseBuffer, int responseIndex, int responseLength, int axis)
		{
			Response standardResponse = ParseStandardResponse(responseBuffer, responseIndex, responseLength);
			if (responseLength < 4)
			{
				string text = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, text));
			}
			string text2 = Encoding.ASCII.GetString(responseBuffer, responseIndex + StandardResponsePrefixLength, responseLength - StandardResponsePrefixLength - StandardResponseSuffixLength);
			// The payload is a decimal integer, not a raw byte, so "12" becomes Home | UpperLimit.
			if (!int.TryParse(text2, out var result))
			{
				string text3 = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): (inputs '{1}') {2}", responseLength, text2, text3));
			}
			return new DigitalInputsResponse(standardResponse, axis, (DigitalInputs)result);
		}

		public static AnalogInputsResponse ParseAnalogInputs(byte[] responseBuffer, int responseIndex, int responseLength, int axis)
		{
			Response standardResponse = ParseStandardResponse(responseBuffer, responseIndex, responseLength);
			if (responseLength < 4)
			{
				string text = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, text));
			}
			string text2 = Encoding.ASCII.GetString(responseBuffer, responseIndex + StandardResponsePrefixLength, responseLength - StandardResponsePrefixLength - StandardResponseSuffixLength);
			// Exactly four comma-separated fields are required. Only the last two are read.
			string[] array = text2.Split(',');
			if (array.Length != 4)
			{
				string text3 = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, text3));
			}
			if (!int.TryParse(array[3], out int result))
			{
				string text4 = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, text4));
			}
			if (!int.TryParse(array[2], out int result2))
			{
				string text5 = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, text5));
			}
			// The fourth field is passed as input1 and the third as input2.
			return new AnalogInputsResponse(standardResponse, axis, result, result2);
		}

		public static PositionsResponse ParsePositions(int axisCount, byte[] responseBuffer, int responseIndex, int responseLength)
		{
			Response standardResponse = ParseStandardResponse(responseBuffer, responseIndex, responseLength);
			if (responseLength < 4)
			{
				string text = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, text));
			}
			string text2 = Encoding.ASCII.GetString(responseBuffer, responseIndex + StandardResponsePrefixLength, responseLength - StandardResponsePrefixLength - StandardResponseSuffixLength);
			// The field count must equal axisCount, so a device reporting more or fewer axes than
			// configured is rejected.
			string[] array = text2.Split(',');
			if (array.Length != axisCount)
			{
				string text3 = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, text3));
			}
			int[] array2 = new int[axisCount];
			for (int i = 0; i < axisCount; i++)
			{
				// Any field that is not a plain integer fails the whole reply. No partial
				// positions are returned.
				if (!int.TryParse(array[i], out int result))
				{
					string text4 = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
					throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, text4));
				}
				array2[i] = result;
			}
			return new PositionsResponse(standardResponse, new CommandedPositions(array2));
		}

		public static PulseCountsResponse ParsePulseCounts(int axisCount, byte[] responseBuffer, int responseIndex, int responseLength)
		{
			Response standardResponse = ParseStandardResponse(responseBuffer, responseIndex, responseLength);
			if (responseLength < 4)
			{
				string text = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, text));
			}
			string text2 = Encoding.ASCII.GetString(responseBuffer, responseIndex + StandardResponsePrefixLength, responseLength - StandardResponsePrefixLength - StandardResponseSuffixLength);
			string[] array = text2.Split(',');
			if (array.Length != axisCount)
			{
				string text3 = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, text3));
			}
			int[] array2 = new int[4];
			for (int i = 0; i < axisCount; i++)
			{
				if (!int.TryParse(array[i], out int result))
				{
					string text4 = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
					throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, text4));
				}
				array2[i] = result;
			}
			// One count per configured axis; axes the device lacks read zero.
			return new PulseCountsResponse(standardResponse, new EncoderPulseCounts(array2[0], array2[1], array2[2], array2[3]));
		}

		public static Response ParseStandardResponse(byte[] responseBuffer, int responseIndex, int responseLength)
		{
			// An empty reply gets its own message. Lengths 1 and 2 are reported together with
			// their raw text.
			if (responseLength == 0)
			{
				throw new IOException("Empty response");
			}
			if (responseLength < StandardResponsePrefixLength)
			{
				string text = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, text));
			}
			// The address is a single ASCII digit, so only addresses 0 to 9 parse.
			string s = Encoding.ASCII.GetString(responseBuffer, responseIndex + 1, 1);
			if (!int.TryParse(s, out int result))
			{
				string text2 = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, text2));
			}
			// The status is the raw third byte, not ASCII text.
			Status status = new Status(responseBuffer[responseIndex + 2]);
			return new Response(result, status);
		}
	}
}
