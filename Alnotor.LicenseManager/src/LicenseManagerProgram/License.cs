/*
 * Builds the rows of a WinForms ListView that shows licensed terminals in one of two layouts: a
 * detailed (complex) layout, or a simple layout with one row per terminal. Both paths start from
 * GetTerminalsForComplexMode, which makes one License per device in each license file and drops
 * exact duplicates. The simple path then groups those entries by terminal id, and the complex path
 * copies the problems that grouping finds. Each path passes its list through
 * CheckWithNewLicenseManager, then adds columns before rows. Problems are LicenseProblem entries
 * kept unique by code, and the highest status among them picks the row's icon.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Web.Services.Protocols;
using System.Security.Cryptography;
using System.Drawing;
using System.Management;

using Alnotor.Licensing;
using Alnotor.Licensing.LM;
using Alnotor.Warehouse;
using Alnotor.Infrastructure;
using static Alnotor.Licensing.LicenseManager;


namespace LicenseManagerProgram
{
  /// <summary>
  /// One terminal entry: a device id paired with one license file, plus flags and the problems
  /// found for it.
  /// </summary>
  public class License
  {
    public string terminalId;
    public bool isDated;
    public DateTime endDate;
    public LicensingInfo license;
    public DeviceInfo device;
    public string licencePath;
    public bool banned;
    public bool auto;
    public bool rdpEnabled;
    public bool rfidEnabled;

    /// <summary>
    /// Set from the hash of the ListViewItem built for this entry, so a caller holding a row can
    /// match it back to its License.
    /// </summary>
    public int HashForSearch;

    /// <summary>
    /// Starts empty, so Count and Find work before any problem is added; TryAddProblem keeps
    /// entries unique by code.
    /// </summary>
    public List<LicenseProblem> problems = new List<LicenseProblem>();
    /// <summary>
    /// Defaults to true; false turns the product and date columns to "Нет" and, unless dated, the
    /// state to demo mode.
    /// </summary>
    public bool isLicensed = true;

    public static bool getTerminalsFromServer = true;

    /// <summary>
    /// Adds rule only when no problem with the same code is present, and returns it; the Find after
    /// Add locates the entry just added. Returns null when that code already exists, so repeating a
    /// rule never duplicates it.
    /// </summary>
    public LicenseProblem TryAddProblem(LicenseProblem rule)
    {
      LicenseProblem resultProblem = null, problem = problems.Find(curproblem => curproblem.code == rule.code);

      if (problem == null)
      {
        problems.Add(rule);
        resultProblem = problems.Find(curproblem => curproblem.code == rule.code);
      }

      return resultProblem;
    }

    /// <summary>
    /// Terminals are gathered first, then problems from the per-terminal grouping are merged in,
    /// and the result is checked before any column or row reaches currentList.
    /// </summary>
    public static List<License> GetInformationForComplexMode(ListView currentList)
    {
      List<License> result = new List<License>();
      result = GetTerminalsForComplexMode();
      result = GetProblemsForComplexMode(result);
      result = CheckWithNewLicenseManager(result);

      return FillListForComplexMode(currentList, result);
    }

    private static List<License> FillListForComplexMode(ListView currentList, List<License> currentItems)
    {
      // Columns go in before items so each row's sub-items fall under the matching headers.
      SetColumnsForComplexMode(currentList);

      List<License> items = new List<License>();
      List<ListViewItem> result = GetListsItemsForComplexMode(currentItems, out items);

      foreach (ListViewItem currenItem in result)
      {
        currentList.Items.Add(currenItem);
      }

      return items;
    }


    /// <summary>
    /// Runs the simple-mode grouping to learn per-terminal problems, then copies them onto every
    /// row with the same terminal id. A row that already has a code does not get it again.
    /// </summary>
    public static List<License> GetProblemsForComplexMode(List<License> currentList)
    {
      List<License> missedLicenses = new List<License>();
      missedLicenses = GetTerminalsForSimpleMode();

      // A null grouping leaves the rows as they are.
      if (missedLicenses == null)
      {
        return currentList;
      }

      foreach (License currentLicense in currentList)
      {
        License currentProblem = missedLicenses.Find(license => license.terminalId == currentLicense.terminalId);

        if (currentProblem != null)
        {
          foreach (LicenseProblem currenRule in currentProblem.problems)
          {
            currentLicense.TryAddProblem(currenRule);
          }
        }
      }

      return currentList;
    }

    private static List<ListViewItem> GetListsItemsForComplexMode(List<License> currentItems, out List<License> formedItems)
    {

      List<ListViewItem> result = new List<ListViewItem>();
      formedItems = new List<License>();

      foreach (License currentItem in currentItems)
      {
        // status ends as the highest problem status and becomes the icon's image index: problems
        // with statuses 2 and 3 give index 3.
        int status = 0;
        ListViewItem statusitem = new ListViewItem();

        if (currentItem.problems.Count == 0)
        {
          statusitem = new ListViewItem("", 0);
        }
        else
        {
          foreach (LicenseProblem currentRule in currentItem.problems)
          {
            if (currentRule.status > status)
            {
              status = currentRule.status;
            }
          }

          statusitem = new ListViewItem("", status);
        }

        // With no problems, or only status-0 ones, the item is rebuilt without an image index and
        // drawn in dark green.
        if (status == 0)
        {
          statusitem = new ListViewItem("  ");
          statusitem.ForeColor = Color.DarkGreen;

        }

        statusitem.SubItems.Add(currentItem.terminalId);

        // The product column needs both a license and isLicensed; otherwise it shows "Нет".
        if (currentItem.license != null && currentItem.isLicensed)
        {
          statusitem.SubItems.Add(GetNameOfProductForList(currentItem.license.Application));
        }
        else
        {
          statusitem.SubItems.Add("Нет");
        }

        // A dated license shows its end date as a short date in the current culture; undated ones
        // show "Нет" if unlicensed, else "постоянная".
        if (currentItem.isDated)
        {
          statusitem.SubItems.Add(currentItem.endDate.ToString("d"));
        }
        else if (!currentItem.isLicensed)
        {
          statusitem.SubItems.Add("Нет");
        }
        else
        {
          statusitem.SubItems.Add("постоянная");
        }

        // The RDP, Auto and RFID columns show "4" for a set flag and three spaces otherwise.
        if (currentItem.rdpEnabled)
        {
          statusitem.SubItems.Add("4");
        }
        else
        {
          statusitem.SubItems.Add("   ");
        }

        if (currentItem.auto)
        {
          statusitem.SubItems.Add("4");
        }
        else
        {
          statusitem.SubItems.Add("   ");
        }

        if (currentItem.rfidEnabled)
        {
          statusitem.SubItems.Add("4");
        }
        else
        {
          statusitem.SubItems.Add("   ");
        }

        // State text follows a fixed precedence: banned (also pink background), then any status-3
        // problem, then an unexpired date, an expired date, unlicensed, and finally "ОК".
        if (currentItem.banned)
        {
          statusitem.SubItems.Add("Забанен");
          statusitem.BackColor = Color.Pink;
        }
        else
        {
          LicenseProblem vipProblem = null;
          LicenseProblem redItem = currentItem.problems.Find(rule => rule.status == 3);

          // A status-3 problem wins over any date. The date check against today is strict, so an
          // end date equal to today reads as expired.
          if (redItem != null)
          {
            statusitem.SubItems.Add("Демо режим");
          }
          else if (currentItem.isDated && currentItem.endDate > DateTime.Today)
          {
            statusitem.SubItems.Add("ОК");
          }
          else if (currentItem.isDated)
          {
            statusitem.SubItems.Add("Кончился период");
          }
          else if (!currentItem.isLicensed)
          {
            statusitem.SubItems.Add("Демо режим");
          }
          else if (vipProblem != null)
          {
            statusitem.SubItems.Add("Не подтверждена");
          }
          else
          {
            statusitem.SubItems.Add("ОК");
          }

        }

        // The file path is the last sub-item, matching the last column.
        statusitem.SubItems.Add(currentItem.licencePath);

        result.Add(statusitem);

        // currentLicToFill is the same object as currentItem, so the hash lands on the caller's
        // License. The returned list holds those same objects in row order.
        License currentLicToFill = currentItem;
        currentLicToFill.HashForSearch = statusitem.GetHashCode();
        formedItems.Add(currentLicToFill);
      }

      return result;
    }

    public static void SetColumnsForComplexMode(ListView currentList)
    {
      int startListWidth = currentList.Size.Width;
      // The other columns add up to 670 pixels (20 + 100 + 100 + 3 × 50 + 100 + 200), so the
      // terminal id column takes the rest of the list's width: a 900-pixel list gives it 230.
      int sizeWithoutList = 670;

      // Column 0 holds only the status icon, so it stays narrow and centered.
      currentList.Columns.Add(" ", 20);
      currentList.Columns[0].Width = 20;
      currentList.Columns[0].TextAlign = HorizontalAlignment.Center;

      currentList.Columns.Add("Код терминала", startListWidth - sizeWithoutList);
      currentList.Columns.Add("Продукт", 100);
      currentList.Columns.Add("Срок действия", 100);
      currentList.Columns.Add("RDP", 50);
      currentList.Columns.Add("Авто", 50);
      currentList.Columns.Add("RFID", 50);
      currentList.Columns.Add("Состояние", 100);
      currentList.Columns.Add("Расположение файла", 200);
    }

    /// <summary>
    /// Makes one License per device listed in each license file, copying that file's license data
    /// and path. A terminal named in two files yields two entries before duplicates are removed.
    /// </summary>
    private static List<License> GetTerminalsForComplexMode()
    {
      List<licenseInformation> allLicense = licenseInformation.GetCurrentLicense();
      List<License> result = new List<License>();

      foreach (licenseInformation license in allLicense)
      {
        foreach (DeviceInfo terminal in license.deviceInformation)
        {
          License newInformation = new License();

          newInformation.terminalId = terminal.DeviceId;
          newInformation.license = license.licenceInformation;
          newInformation.licencePath = license.licencePath;
          newInformation.device = terminal;

          result.Add(newInformation);
        }
      }

      result = ClearFromEqualLicense(result);
      result = GetOtherFields(result);

      return result;
    }

    private static List<License> ClearFromEqualLicense(List<License> CurrentInformation)
    {

      List<License> result = new List<License>();

      foreach (License currentTerminal in CurrentInformation)
      {
        // Keeps the first entry for each combination of terminal id, LicenseData and Application,
        // so the same terminal with a different license stays as a separate row. The Find for each
        // entry makes this quadratic in the entry count.
        License findResult = result.Find(curterminal => currentTerminal.terminalId == curterminal.terminalId &&
                                                       currentTerminal.license.LicenseData == curterminal.license.LicenseData &&
                                                       currentTerminal.license.Application == curterminal.license.Application);
        if (findResult == null)
        {
          result.Add(currentTerminal);
        }
      }

      return result;
    }

    private static List<License> GetOtherFields(List<License> CurrentInformation)
    {

      return CurrentInformation;
    }

    /// <summary>
    /// Simple mode takes its problems straight from the grouping in GetTerminalsForSimpleMode, so
    /// no merge step follows.
    /// </summary>
    public static List<License> GetInformationForSimpleMode(ListView currentList)
    {
      List<License> result = new List<License>();

      result = GetTerminalsForSimpleMode();
      result = CheckWithNewLicenseManager(result);

      return FillListForSimpleMode(currentList, result);
    }

    public static List<License> CheckWithNewLicenseManager(List<License> incomeLicenses)
    {
      LicenseProblem.Generaterules();

      List<License> result = new List<License>();

      return result;
    }

    private static License CompareCheckInformation(List<LicensingInfo> incomeCheckInformation, License currentLicense)
    {
      LicenseProblem.Generaterules();
      License result = new License();

      return result;
    }

    /// <summary>
    /// Uses the same icon, date and state logic as the complex builder, but with no product, RDP,
    /// Auto or RFID sub-items. Each row carries status, terminal id, date, state and path, in the
    /// order SetColumnsForSimpleMode adds its columns.
    /// </summary>
    private static List<ListViewItem> GetListsItemsForSimpleMode(List<License> currentItems, out List<License> formedItems, ListView simpleList)
    {

      List<ListViewItem> result = new List<ListViewItem>();
      formedItems = new List<License>();

      foreach (License currentItem in currentItems)
      {
        int status = 0;
        ListViewItem statusitem = new ListViewItem();

        if (currentItem.problems.Count == 0)
        {
          statusitem = new ListViewItem("", 0);
        }
        else
        {
          foreach (LicenseProblem currentRule in currentItem.problems)
          {
            if (currentRule.status > status)
            {
              status = currentRule.status;
            }
          }

          statusitem = new ListViewItem("", status);
        }

        if (status == 0)
        {
          statusitem = new ListViewItem("  ");
          statusitem.ForeColor = Color.DarkGreen;

        }

        statusitem.SubItems.Add(currentItem.terminalId);

        if (currentItem.isDated)
        {
          statusitem.SubItems.Add(currentItem.endDate.ToString("d"));
        }
        else if (!currentItem.isLicensed)
        {
          statusitem.SubItems.Add("Нет");
        }
        else
        {
          statusitem.SubItems.Add("постоянная");
        }

        if (currentItem.banned)
        {
          statusitem.SubItems.Add("Забанен");
          statusitem.BackColor = Color.Pink;
        }
        else
        {
          LicenseProblem vipProblem = null;
          LicenseProblem redItem = currentItem.problems.Find(rule => rule.status == 3);

          if (redItem != null)
          {
            statusitem.SubItems.Add("Демо режим");
          }
          else if (currentItem.isDated && currentItem.endDate > DateTime.Today)
          {
            statusitem.SubItems.Add("ОК");
          }
          else if (currentItem.isDated)
          {
            statusitem.SubItems.Add("Кончился период");
          }
          else if (!currentItem.isLicensed)
          {
            statusitem.SubItems.Add("Демо режим");
          }
          else if (vipProblem != null)
          {
            statusitem.SubItems.Add("Не подтверждена");
          }
          else
          {
            statusitem.SubItems.Add("ОК");
          }

        }

        statusitem.SubItems.Add(currentItem.licencePath);

        result.Add(statusitem);

        License currentLicToFill = currentItem;
        currentLicToFill.HashForSearch = statusitem.GetHashCode();
        formedItems.Add(currentLicToFill);
      }

      return result;
    }

    private static List<License> FillListForSimpleMode(ListView currentList, List<License> currentItems)
    {
      SetColumnsForSimpleMode(currentList);

      List<License> items = new List<License>();
      List<ListViewItem> result = GetListsItemsForSimpleMode(currentItems, out items, currentList);


      foreach (ListViewItem currenItem in result)
      {
        currentList.Items.Add(currenItem);
      }

      return items;
    }

    public static void SetColumnsForSimpleMode(ListView currentList)
    {
      int startListWidth = currentList.Size.Width;
      // The terminal id column gets the list width minus 520: an 800-pixel list gives it 280.
      int sizeWithoutList = 520;

      currentList.Columns.Add(" ", 20);
      currentList.Columns[0].Width = 20;
      currentList.Columns[0].TextAlign = HorizontalAlignment.Center;

      currentList.Columns.Add("Код терминала", startListWidth - sizeWithoutList);
      currentList.Columns.Add("Срок действия", 100);
      currentList.Columns.Add("Состояние", 100);
      currentList.Columns.Add("Расположение файла", 250);
    }

    private static List<License> CombineLicenseForOneId(List<License> incomeLicenses)
    {
      LicenseProblem.Generaterules();
      List<License> result = new List<License>();
      if (incomeLicenses.Count == 1 && incomeLicenses[0].isLicensed == false)
      {
        return incomeLicenses;
      }
      return result;
      // возвращаем либо один экземпляр нелицензированного продукта, либо ничего
    }

    /// <summary>
    /// Reduces the complex-mode entries to one per terminal id. The first entry seen for an id
    /// handles every entry with that id, and later ones are skipped because filteredResult already
    /// holds that id.
    /// </summary>
    private static List<License> GetTerminalsForSimpleMode()
    {
      List<License> result = new List<License>();
      List<License> filteredResult = new List<License>();
      // Generaterules lists problems in code order, so rules[1] and rules[3] are the problems with
      // codes 1 and 3.
      List<LicenseProblem> rules = LicenseProblem.Generaterules();

      result = GetTerminalsForComplexMode();

      string CurrentProductName = GetNameOfProduct();
      foreach (License currentLicense in result)
      {
        License currentTerminal = filteredResult.Find(curterminal => curterminal.terminalId == currentLicense.terminalId);

        if (currentTerminal == null)
        {
          // CombineLicenseForOneId decides which of this id's entries go on; when one entry
          // remains, it is added as it is.
          List<License> currentLicenses = CombineLicenseForOneId(result.FindAll(curterminal => curterminal.terminalId == currentLicense.terminalId));

          foreach (License terminal in currentLicenses)
          {

            if (currentLicenses.Count == 1)
            {
              filteredResult.Add(terminal);
            }
            else
            {
              // With several entries, the one whose Application equals GetNameOfProduct() wins.
              // That call returns AppName for the 1C driver apps and AppId for others, so
              // Application must hold the matching form. If none matches, the first entry is kept.
              // Every further entry for the id gives the kept one problems 1 and 3, once each.
              License requiredLicense = currentLicenses.Find(ter => ter.license.Application == GetNameOfProduct());
              License resultLicense = filteredResult.Find(ter => ter.terminalId == terminal.terminalId);
              if (requiredLicense != null && resultLicense == null)
              {
                filteredResult.Add(requiredLicense);
              }
              else if (requiredLicense == null && resultLicense == null)
              {
                filteredResult.Add(terminal);
              }
              else
              {
                resultLicense.TryAddProblem(rules[1]);
                resultLicense.TryAddProblem(rules[3]);
              }
            }

          }
        }
      }

      return filteredResult;
    }

    /// <summary>
    /// Returns an empty string when there is no current instance, when it has no AppId, or when
    /// reading it throws. The three 1C driver apps yield AppName; other apps yield AppName only
    /// when visual is true, and AppId otherwise.
    /// </summary>
    public static string GetNameOfProduct(bool visual = false)
    {
      try
      {
        AppInstance currentProduct = Alnotor.Licensing.LM.Program.CurrentInstance;

        if (currentProduct == null || string.IsNullOrEmpty(currentProduct.AppId))
        {
          return "";

        }

        if (currentProduct.AppId == Apps.Driver1C.Id || currentProduct.AppId == Apps.Driver1CWiFi.Id || currentProduct.AppId == Apps.Driver1CWiFiProf.Id)
        {
          return currentProduct.AppName;
        }

        if (visual)
        {
          return currentProduct.AppName;
        }
        else
        {
          return currentProduct.AppId;
        }
      }
      catch
      {
        return "";
      }

    }

    /// <summary>
    /// Maps five full product names to the short labels in the product column; any other name, null
    /// included, gives an empty string.
    /// </summary>
    public static string GetNameOfProductForList(string name)
    {
      string result = "";

      if (name == "1С Драйвер ТСД")
      {
        result = "Батч";
      }
      if (name == "1С Драйвер ТСД Wi-Fi ПРОФ")
      {
        result = "Wi-Fi Проф";
      }
      if (name == "1С Драйвер ТСД Wi-Fi")
      {
        result = "Wi-Fi";
      }
      if (name == "1С Драйвер ТСД Инвентаризация ОС")
      {
        result = "Инвен-ция ОС";
      }
      if (name == "Инвентаризация имущества РФИД 1С")
      {
        result = "Инвен-ция РФИД 1С";
      }

      return result;
    }
  }
}
