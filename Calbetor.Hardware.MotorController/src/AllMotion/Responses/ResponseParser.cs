/*
 * Turns raw ASCII reply frames into typed responses. Every other parser starts with
 * ParseStandardResponse, which reads the address from the second byte and the status from the
 * third. The data parsers then require at least four bytes and take as payload the text between
 * the three-byte prefix and the final byte. Payloads with several values are split on commas, and
 * each field is read with int.TryParse. A short frame, a wrong field count or a non-numeric field
 * raises IOException, with the whole frame as text in the message.
 */
using System;
using System.IO;
using System.Text;

namespace Calbetor.Hardware.MotorController.Devices.AllMotion.Responses
{
	public static class ResponseParser
	{
		/// <summary>
		/// Leading byte, address digit and status character; the leading byte is never checked.
		/// </summary>
		private const int StandardResponsePrefixLength = 3;
		/// <summary>
		/// The final byte of a frame is left out of every payload and never inspected.
		/// </summary>
		private const int StandardResponseSuffixLength = 1;

		/// <summary>
		/// Returns the payload text unchanged, so a four-byte frame gives an empty string. The
		/// address and status parsed first are only validated, not returned.
		/// </summary>
		public static string ParseFirmwareInfo(byte[] responseBuffer, int responseIndex, int responseLength)
		{
			ParseStandardResponse(responseBuffer, responseIndex, responseLength);
			// Prefix 3 plus suffix 1: a 3-byte frame passes the standard parse but fails here,
			// while 1- and 2-byte frames have already failed there.
			if (responseLength < 4)
			{
				string frameText = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, frameText));
			}
			// Example: a 12-byte frame at index 0 yields bytes 3 to 10 as an 8-character string.
			return Encoding.ASCII.GetString(responseBuffer, responseIndex + StandardResponsePrefixLength, responseLength - StandardResponsePrefixLength - StandardResponseSuffixLength);
		}

		public static DigitalInputsResponse ParseDigitalInputs(byte[] responseBuffer, int responseIndex, int responseLength, int axis)
		{
			Response standardResponse = ParseStandardResponse(responseBuffer, responseIndex, responseLength);
			if (responseLength < 4)
			{
				string frameText = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, frameText));
			}
			string payload = Encoding.ASCII.GetString(responseBuffer, responseIndex + StandardResponsePrefixLength, responseLength - StandardResponsePrefixLength - StandardResponseSuffixLength);
			// The whole payload must be one integer, used as DigitalInputs flags: "13" gives
			// Switch1, Home and UpperLimit (1 + 4 + 8). An empty payload fails here.
			if (!int.TryParse(payload, out var inputs))
			{
				string frameText = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): (inputs '{1}') {2}", responseLength, payload, frameText));
			}
			return new DigitalInputsResponse(standardResponse, axis, (DigitalInputs)inputs);
		}

		public static AnalogInputsResponse ParseAnalogInputs(byte[] responseBuffer, int responseIndex, int responseLength, int axis)
		{
			Response standardResponse = ParseStandardResponse(responseBuffer, responseIndex, responseLength);
			if (responseLength < 4)
			{
				string frameText = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, frameText));
			}
			string payload = Encoding.ASCII.GetString(responseBuffer, responseIndex + StandardResponsePrefixLength, responseLength - StandardResponsePrefixLength - StandardResponseSuffixLength);
			string[] fields = payload.Split(',');
			// Exactly four comma-separated fields are required; the first two are never parsed, so
			// their content is not checked.
			if (fields.Length != 4)
			{
				string frameText = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, frameText));
			}
			// Fields are read in reverse: input1 comes from the fourth field and input2 from the
			// third. So "0,0,512,1023" gives Input1 1023 and Input2 512.
			if (!int.TryParse(fields[3], out int input1))
			{
				string frameText = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, frameText));
			}
			if (!int.TryParse(fields[2], out int input2))
			{
				string frameText = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, frameText));
			}
			return new AnalogInputsResponse(standardResponse, axis, input1, input2);
		}

		public static PositionsResponse ParsePositions(int axisCount, byte[] responseBuffer, int responseIndex, int responseLength)
		{
			Response standardResponse = ParseStandardResponse(responseBuffer, responseIndex, responseLength);
			if (responseLength < 4)
			{
				string frameText = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, frameText));
			}
			string payload = Encoding.ASCII.GetString(responseBuffer, responseIndex + StandardResponsePrefixLength, responseLength - StandardResponsePrefixLength - StandardResponseSuffixLength);
			string[] fields = payload.Split(',');
			// The field count must equal axisCount, so with axisCount 3 the payload "100,-20"
			// fails. An axisCount of 0 always fails, since splitting an empty payload still gives
			// one field.
			if (fields.Length != axisCount)
			{
				string frameText = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, frameText));
			}
			// Field i becomes the position of axis i, in reply order.
			int[] positions = new int[axisCount];
			for (int i = 0; i < axisCount; i++)
			{
				if (!int.TryParse(fields[i], out int position))
				{
					string frameText = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
					throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, frameText));
				}
				positions[i] = position;
			}
			return new PositionsResponse(standardResponse, new CommandedPositions(positions));
		}

		public static PulseCountsResponse ParsePulseCounts(int axisCount, byte[] responseBuffer, int responseIndex, int responseLength)
		{
			Response standardResponse = ParseStandardResponse(responseBuffer, responseIndex, responseLength);
			if (responseLength < 4)
			{
				string frameText = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, frameText));
			}
			string payload = Encoding.ASCII.GetString(responseBuffer, responseIndex + StandardResponsePrefixLength, responseLength - StandardResponsePrefixLength - StandardResponseSuffixLength);
			string[] fields = payload.Split(',');
			if (fields.Length != axisCount)
			{
				string frameText = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, frameText));
			}
			// Four slots whatever axisCount is: with axisCount 2 and the payload "5,7", the counts
			// are 5, 7, 0, 0.
			int[] counts = new int[4];
			for (int i = 0; i < axisCount; i++)
			{
				if (!int.TryParse(fields[i], out int count))
				{
					string frameText = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
					throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, frameText));
				}
				counts[i] = count;
			}
			// One count per configured axis; axes the device lacks read zero.
			return new PulseCountsResponse(standardResponse, new EncoderPulseCounts(counts[0], counts[1], counts[2], counts[3]));
		}

		public static Response ParseStandardResponse(byte[] responseBuffer, int responseIndex, int responseLength)
		{
			// A zero-length read gets its own message, distinct from a short frame.
			if (responseLength == 0)
			{
				throw new IOException("Empty response");
			}
			if (responseLength < StandardResponsePrefixLength)
			{
				string frameText = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, frameText));
			}
			// The address is a single ASCII digit, so only 0 to 9 parse; any other character in
			// that byte fails.
			string addressText = Encoding.ASCII.GetString(responseBuffer, responseIndex + 1, 1);
			if (!int.TryParse(addressText, out int address))
			{
				string frameText = Encoding.ASCII.GetString(responseBuffer, responseIndex, responseLength);
				throw new IOException(string.Format("Invalid response (length: {0}): {1}", responseLength, frameText));
			}
			// Status decodes the raw status byte; no parser rejects a frame whose status reports
			// an error.
			Status status = new Status(responseBuffer[responseIndex + 2]);
			return new Response(address, status);
		}
	}
}
