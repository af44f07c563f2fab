namespace Alnotor.Infrastructure
{
	/// <summary>What is done once an instance made from a template is registered and its settings saved.</summary>
	public class TemplateInstallCallbacks
	{
		readonly AppDescriptionTemplateReference template;

		public TemplateInstallCallbacks(AppDescriptionTemplateReference template)
		{
			this.template = template;
		}

		public void OnAfterInstall(AppInstance instance, AppInstanceSettings settings, bool silent)
		{
			Log.Write(string.Format("База '{0}' ({1}) создана по шаблону '{2}' в папке '{3}'.", instance.Name, instance.Id, template.FilePath, instance.Folder));
		}
	}
}
