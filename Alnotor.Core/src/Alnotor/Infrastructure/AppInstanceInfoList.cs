/*
 * A list of AppInstanceInfo items whose XML root element is named AppInstanceInfoList.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Alnotor.Infrastructure
{
	[XmlRoot("AppInstanceInfoList")]
	public class AppInstanceInfoList : List<AppInstanceInfo>
	{
	}
}
