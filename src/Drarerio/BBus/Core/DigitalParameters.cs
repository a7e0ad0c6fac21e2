/*
 * Mutable record of a byte, an integer, and two equal-length arrays sized CodeValues.to(17).
 */
namespace Drarerio.BBus.Core;

public class DigitalParameters
{
	public byte T2;

	public int TempoGenerale;

	public bool[] WriteZone = new bool[CodeValues.to(17)];

	public byte[] Zone = new byte[CodeValues.to(17)];
}
