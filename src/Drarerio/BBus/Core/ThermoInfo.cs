/*
 * Holds a set point, a temperature and a status byte as plain properties with no range checks. All
 * three are zero on a new instance.
 */
namespace Drarerio.BBus.Core;

public class ThermoInfo
{
	private double setPoint;

	private byte status;

	private double temperature;

	public double SetPoint
	{
		get { return setPoint; }
		set { setPoint = value; }
	}

	public byte Status
	{
		get { return status; }
		set { status = value; }
	}

	public double Temperature
	{
		get { return temperature; }
		set { temperature = value; }
	}
}
