/*
 * Defines a license problem as display text, a severity status and a numeric code, and builds the
 * fixed set of known problems.
 */
using System.Collections.Generic;

namespace LicenseManagerProgram
{
  public class LicenseProblem
  {
    public string description;
    public int status;
    public int code;

    public LicenseProblem(string description, int status, int code)
    {
      this.description = description;
      this.status = status;
      this.code = code;
    }

    /// <summary>
    /// Each call returns new objects, with each entry's position equal to its code (0 to 9), so
    /// callers index the list by code. Statuses are 2 or 3, and status 3 sets demo mode in the
    /// state column.
    /// </summary>
    public static List<LicenseProblem> Generaterules()
    {
      return new List<LicenseProblem>
      {
       new LicenseProblem("Лицензия от другого продукта", 3, 0),
       new LicenseProblem("Данный терминал имеет несколько лицензий. " +
                          "Перейдите в расширенный режим для просмотра подробной информации.", 2, 1),
       new LicenseProblem("Данный терминал забанен", 3, 2),
       new LicenseProblem("Обнаружена лицензия от другого продукта", 2, 3), 
       new LicenseProblem("Срок действия лицензии истек", 3, 4),
       new LicenseProblem("Терминал не лицензирован", 3, 5),
       new LicenseProblem("Лицензия не подтверждена сервером терминалов", 3, 6),
       new LicenseProblem("Данный терминал не подключен к серверу", 2, 7),
       new LicenseProblem("Произошла ошибка при проверке лицензии. Корректная работа не гарантируется", 3, 8),
       new LicenseProblem("изменяемый текст, для ошибки по эксэпшену", 3, 9)
       
      };
    }
  }
}
