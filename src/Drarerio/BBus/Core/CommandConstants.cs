/*
 * Holds an address and three integer values as public mutable fields.
 */
namespace Drarerio.BBus.Core;

public class CommandConstants
{
	public int _address;

	public int _value1;

	public int _value2;

	public int _value3;
}
