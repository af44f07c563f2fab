namespace Alnotor.Common
{
	/// <summary>One named value of an instance's settings.</summary>
	public class SettingsValueNode
	{
		public SettingsValueNode(string name, object value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; private set; }

		public object Value { get; set; }
	}
}
