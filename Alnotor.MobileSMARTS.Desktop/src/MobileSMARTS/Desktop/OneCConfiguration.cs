/*
 * Describes the 1C configurations that can be chosen. Each has a display name, the Main processing
 * file relative to the instance's 1C processing folder, and a workplace settings file name. A
 * static constructor fills one shared list once, and GetOneCConfigurations filters it down to the
 * entries whose processing file exists for a given instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Alnotor.Infrastructure;

namespace Alnotor.MobileSMARTS.Desktop
{
	public class OneCConfiguration
	{
		public string Name { get; set; }
		public string MainFilePath { get; set; } //файл обработки Главная относительно директории обработки
		public string SettingsFile { get; set; } //название файла с настройками рабочего места

		/// <summary>
		/// Private and written only by the static constructor, so the order of the entries there is
		/// the order callers get back.
		/// </summary>
		static List<OneCConfiguration> allConfigs;
		static OneCConfiguration()
		{
			allConfigs = new List<OneCConfiguration>();

			// Several entries share the same processing file or the same settings file, so neither
			// field is a unique key; only Name tells entries apart.
			allConfigs.Add(new OneCConfiguration() { Name = "«1С:Розница 2.2»", MainFilePath = "(8.3) Магазин 15 - главная (управляемые формы).epf", SettingsFile = "roznica22.xml" });

			allConfigs.Add(new OneCConfiguration() { Name = "«1С:Управление торговлей 11.2»", MainFilePath = "(8.3) Магазин 15 - главная (управляемые формы).epf", SettingsFile = "ut112.xml" });

			allConfigs.Add(new OneCConfiguration() { Name = "«Штрих - М: Торговое предприятие»", MainFilePath = @"(8.3) Обычные формы\(8.3) Магазин 15 - Главная (обычные формы).epf", SettingsFile = "shtrihm52.xml" });

			allConfigs.Add(new OneCConfiguration() { Name = "«Астор: Ваш Магазин 7 SE»", MainFilePath = @"(8.3) Обычные формы\(8.2, 8.3) Магазин 15 - Главная - Астор Ваш магазин 7 SE.epf", SettingsFile = "astorVashMagazin.xml" });

			allConfigs.Add(new OneCConfiguration() { Name = "«ДАЛИОН: Управление магазином. ПРО»", MainFilePath = @"(8.3) Обычные формы\(8.3) Магазин 15 - Главная (обычные формы).epf", SettingsFile = "DalionUmPro.xml" });

			allConfigs.Add(new OneCConfiguration() { Name = "«ДАЛИОН: ТРЕНД»", MainFilePath = "(8.3) Магазин 15 - Главная (управляемые формы).epf", SettingsFile = "DalionTrend.xml" });

			allConfigs.Add(new OneCConfiguration() { Name = "«ДАЛИОН: Управление магазином. УНО»", MainFilePath = @"(8.3) Обычные формы\(8.3) Магазин 15 - Главная (обычные формы).epf", SettingsFile = "DalionUmPro.xml" });

			allConfigs.Add(new OneCConfiguration() { Name = "«ДАЛИОН: Управление магазином. СЕТЬ»", MainFilePath = @"(8.3) Обычные формы\(8.3) Магазин 15 - Главная (обычные формы).epf", SettingsFile = "DalionUmPro.xml" });

			allConfigs.Add(new OneCConfiguration() { Name = "«1С: Управление торговлей 10.3»", MainFilePath = @"(8.3) Обычные формы\(8.3) Магазин 15 - Главная (обычные формы).epf", SettingsFile = "ut103.xml" });

			// These three entries all use empty.xml as their settings file.
			allConfigs.Add(new OneCConfiguration() { Name = "«Комплексная автоматизация торговли алкогольной продукцией 8»", MainFilePath = @"(8.2, 8.3) Комплексная автоматизация торговли алкогольной продукцией 8 (обычные формы)\Настройки.epf", SettingsFile = "empty.xml" });
			allConfigs.Add(new OneCConfiguration() { Name = "«Управление торговлей алкогольной продукцией 10»", MainFilePath = @"(8.2, 8.3) Управление торговлей алкогольной продукцией 10 (обычные формы)\Настройки.epf", SettingsFile = "empty.xml" });
			allConfigs.Add(new OneCConfiguration() { Name = "«Управление торговлей алкогольной продукцией 11»", MainFilePath = @"(8.2, 8.3) Управление торговлей алкогольной продукцией 11 (управляемые формы)\Настройки.epf", SettingsFile = "empty.xml" });

			// The catch-all entry has an empty path, so the filter always keeps it, and it stays
			// last in the result.
			allConfigs.Add(new OneCConfiguration() { Name = "Другая конфигурация", MainFilePath = "", SettingsFile = "" });
		}

		public static List<OneCConfiguration> GetOneCConfigurations(AppInstance ai)
		{
			// For an instance folder D, an entry with path a.epf is kept only if D\Обработки
			// 1С\a.epf exists. ToList returns a new list, but its items are the shared instances,
			// so editing one changes it for every later caller.
			string dir = Path.Combine(ai.Folder, "Обработки 1С");
			return allConfigs.Where(i => String.IsNullOrEmpty(i.MainFilePath) || File.Exists(Path.Combine(dir, i.MainFilePath))).ToList();
		}
	}
}
