/*
 * Holds the state of one bus module as plain get/set properties with no validation, plus constants
 * for the module-list request frame. Several values are kept as current and previous pairs: output
 * status, general output status and motor state. Nothing here updates the previous value from the
 * current one. The sensor and thermostat sub-objects exist on every new instance.
 */
using System;
using System.Runtime.CompilerServices;

namespace Drarerio.BBus.Core;

public class ModuleInfo
{
	/// <summary>
	/// Layout of the module-list request: start byte at headerLength, the destination address
	/// low byte at adrIndex, the model filter as the one data byte at frameTypeIndex, and the
	/// data length at lengthIndex; frameMinLength is the size of a bus frame without data.
	/// </summary>
	public const int headerLength = 0;

	public const int adrIndex = 4;

	public const int lengthIndex = 7;

	public const int frameTypeIndex = 8;

	public const int frameMinLength = 17;

	/// <summary>
	/// Number of data bytes in the module-list request. Added to frameMinLength 17, the whole
	/// request is 18 bytes.
	/// </summary>
	public const int dataListOFModulesLength = 1;

	private long adr;

	private byte adrH;

	private byte adrL;

	private byte code;

	private string description;

	private byte inputStatus;

	private bool inUse;

	private long mac;

	private ModuleModel model;

	private MotorStatus motorOld;

	private byte oldOutputStatus;

	private byte outputStatusGeneral;

	private byte outputStatusGeneralOld;

	/// <summary>
	/// Both sub-objects are created here, so they start non-null; their setters still accept null.
	/// </summary>
	private SensorInfo sensorBBwi = new SensorInfo();

	private ThermoInfo thermo = new ThermoInfo();

	private int version;

	/// <summary>
	/// Adr, AdrH and AdrL are stored independently, so setting one never changes the others.
	/// </summary>
	public long Adr
	{
		get
		{
			return adr;
		}
		set
		{
			adr = value;
		}
	}

	public byte AdrH
	{
		get
		{
			return adrH;
		}
		set
		{
			adrH = value;
		}
	}

	public byte AdrL
	{
		get
		{
			return adrL;
		}
		set
		{
			adrL = value;
		}
	}

	public byte Code
	{
		get
		{
			return code;
		}
		set
		{
			code = value;
		}
	}

	public string Description
	{
		get
		{
			return description;
		}
		set
		{
			description = value;
		}
	}

	public byte InputStatus
	{
		get
		{
			return inputStatus;
		}
		set
		{
			inputStatus = value;
		}
	}

	public bool InUse
	{
		get
		{
			return inUse;
		}
		set
		{
			inUse = value;
		}
	}

	public long Mac
	{
		get
		{
			return mac;
		}
		set
		{
			mac = value;
		}
	}

	public ModuleModel Model
	{
		get
		{
			return model;
		}
		set
		{
			model = value;
		}
	}

	public MotorStatus MotorOld
	{
		get
		{
			return motorOld;
		}
		set
		{
			motorOld = value;
		}
	}

	/// <summary>
	/// OldOutputStatus uses its own field, separate from OutputStatusGeneralOld.
	/// </summary>
	public byte OldOutputStatus
	{
		get
		{
			return oldOutputStatus;
		}
		set
		{
			oldOutputStatus = value;
		}
	}

	/// <summary>
	/// OutputStatus reads and writes outputStatusGeneral; there is no separate outputStatus field.
	/// </summary>
	public byte OutputStatus
	{
		get
		{
			return outputStatusGeneral;
		}
		set
		{
			outputStatusGeneral = value;
		}
	}

	public byte OutputStatusGeneralOld
	{
		get
		{
			return outputStatusGeneralOld;
		}
		set
		{
			outputStatusGeneralOld = value;
		}
	}

	public SensorInfo SensorBBwi
	{
		get
		{
			return sensorBBwi;
		}
		set
		{
			sensorBBwi = value;
		}
	}

	public ThermoInfo Thermo
	{
		get
		{
			return thermo;
		}
		set
		{
			thermo = value;
		}
	}

	public int Version
	{
		get
		{
			return version;
		}
		set
		{
			version = value;
		}
	}
}
