/*
 * Holds one sensor's readings and alarm states as unvalidated get/set properties. Battery, Lux and
 * Temp are strings. Door, Pir, Vibr and BatteryAlarm are SensorAlarm values. Enroll holds an
 * enrollment state, and IsSensor is a flag that defaults to false.
 */
namespace Drarerio.BBus.Core;

public class SensorInfo
{
	private string battery;

	private SensorAlarm batteryAlarm;

	private SensorAlarm door;

	private SensorEnroll enroll;

	private bool isSensor;

	private string lux;

	private SensorAlarm pir;

	private string temp;

	private SensorAlarm vibr;

	/// <summary>
	/// Readings are kept as text, so no parsing, range or unit is applied here.
	/// </summary>
	public string Battery
	{
		get { return battery; }
		set { battery = value; }
	}

	public SensorAlarm BatteryAlarm
	{
		get { return batteryAlarm; }
		set { batteryAlarm = value; }
	}

	public SensorAlarm Door
	{
		get { return door; }
		set { door = value; }
	}

	public SensorEnroll Enroll
	{
		get { return enroll; }
		set { enroll = value; }
	}

	public bool IsSensor
	{
		get { return isSensor; }
		set { isSensor = value; }
	}

	public string Lux
	{
		get { return lux; }
		set { lux = value; }
	}

	public SensorAlarm Pir
	{
		get { return pir; }
		set { pir = value; }
	}

	public string Temp
	{
		get { return temp; }
		set { temp = value; }
	}

	public SensorAlarm Vibr
	{
		get { return vibr; }
		set { vibr = value; }
	}
}
