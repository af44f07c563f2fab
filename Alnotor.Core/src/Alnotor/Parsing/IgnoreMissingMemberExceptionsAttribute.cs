using System;

namespace Alnotor.Parsing
{
    /// <summary>
    /// Отмеченный тип отдает в выражениях null вместо ошибки при чтении отсутствующего члена.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, Inherited = true)]
    public class IgnoreMissingMemberExceptionsAttribute : Attribute
    {
    }
}
