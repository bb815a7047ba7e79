using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace AlreTor.Properties
{
	[CompilerGenerated]
	[GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "11.0.0.0")]
	public sealed class Settings : ApplicationSettingsBase
	{
		public static Settings Default
		{
			get
			{
				return Settings.defaultInstance;
			}
		}

		[UserScopedSetting]
		[DefaultSettingValue("")]
		[DebuggerNonUserCode]
		public string ad_domain
		{
			get
			{
				return (string)this["ad_domain"];
			}
			set
			{
				this["ad_domain"] = value;
			}
		}
		
		[UserScopedSetting]
		[DebuggerNonUserCode]
		[DefaultSettingValue("0")]
		public string autologin
		{
			get
			{
				return (string)this["autologin"];
			}
			set
			{
				this["autologin"] = value;
			}
		}
		
		[UserScopedSetting]
		[DefaultSettingValue("0")]
		[DebuggerNonUserCode]
		public string launchatstart
		{
			get
			{
				return (string)this["launchatstart"];
			}
			set
			{
				this["launchatstart"] = value;
			}
		}
		
		[UserScopedSetting]
		[DefaultSettingValue("")]
		[DebuggerNonUserCode]
		public string hivediscoverycache
		{
			get
			{
				return (string)this["hivediscoverycache"];
			}
			set
			{
				this["hivediscoverycache"] = value;
			}
		}
		
		[UserScopedSetting]
		[DefaultSettingValue("1")]
		[DebuggerNonUserCode]
		public string autoupdate
		{
			get
			{
				return (string)this["autoupdate"];
			}
			set
			{
				this["autoupdate"] = value;
			}
		}

		private static Settings defaultInstance = (Settings)SettingsBase.Synchronized(new Settings());
	}
}
