using System.Windows.Controls;

namespace System.Windows
{
    //Расширяем FrameworkElement запасными методами
    //В частности дополням методами поиска внутри.
    //http://www.wpftutorial.net/LogicalTreeHelper.html - обходит только Логическое дерево элементов
    //http://msdn.microsoft.com/en-us/magazine/cc164128.aspx
    //http://wpfanywhere.com/archives/23
    //http://www.wpftutorial.net/LogicalTreeHelper.html
    //http://www.wpftutorial.net/VisualTreeHelper.html
    //http://www.codeproject.com/Articles/31971/Finding-a-Child-Control-within-Another-Control-in
    //http://www.codeproject.com/Articles/37775/Treeview-navigation-functions
    //http://social.msdn.microsoft.com/forums/vstudio/en-US/871b9efe-8c33-4012-8d18-6363ebb960ad/how-to-find-stylestriggers-defined-on-a-given-uielement

    public static class FrameworkElement_ExternalMethods
    {

        //Пытается найти родительский элемент нужного типа
        //(по дереву логических элементов вверх)
        //Первый найденный - наш кандидат.
        static public TParent FindParent<TParent>(this DependencyObject element) where TParent : DependencyObject
        {
            // Dispatches on runtime type so content elements such as Run or Paragraph also walk
            // up; any other DependencyObject, a Visual with no logical parent for instance, yields
            // null.
            if (element is FrameworkElement) return (element as FrameworkElement).FindParent<TParent>();
            if (element is FrameworkContentElement) return (element as FrameworkContentElement).FindParent<TParent>();

            return null;
        }

        //Метод FindParent
        //Пытается найти родительский элемент нужного типа
        //(по дереву логических элементов вверх)
        //Первый найденный - наш кандидат.
        static public TParent FindParent<TParent>(this FrameworkContentElement element) where TParent : DependencyObject
        {
            // The direct logical parent is checked before the templated parent, so when both match
            // the logical one wins.
            if (element.Parent is TParent) return element.Parent as TParent;

            if (element.TemplatedParent is TParent) return element.TemplatedParent as TParent;

            TParent parent = null; //Возможно нам повезет, и мы найдем нужного родителя на следующем уровне

            // Logical ancestors are searched in full before the templated branch is tried, which
            // makes this a depth-first search where the logical chain always has priority.
            var elementParent = element.Parent as FrameworkElement; //Самый вероятный путь.
            if (elementParent != null)
            {
                parent = elementParent.FindParent<TParent>();
                if (parent != null) return parent;
            }

            var elementContentParent = element.Parent as FrameworkContentElement;
            if (elementContentParent != null)
            {
                parent = elementContentParent.FindParent<TParent>();
                if (parent != null) return parent;
            }

            // A templated parent that is only a FrameworkContentElement is not followed here,
            // unlike the logical parent above.
            var elementTemplatedParent = element.TemplatedParent as FrameworkElement;
            if (elementTemplatedParent != null)
            {
                parent = elementTemplatedParent.FindParent<TParent>();
                if (parent != null) return parent;
            }

            // Null means no match on any path; the walk stops at an element whose Parent and
            // TemplatedParent are both null or not framework elements.
            return null; //Если мы вернули null то нужного родителя не нашли
        }

        //Метод FindParent
        //Пытается найти родительский элемент нужного типа
        //(по дереву логических элементов вверх)
        //Первый найденный - наш кандидат.

        //Притом для некоторых типов (где используются шаблоны) пробует пойти
        //по родительскому шаблонному элементу (по дереву визуальных элементов) - это важно для ItemsControl'ов)
        static public TParent FindParent<TParent>(this FrameworkElement element) where TParent : DependencyObject
        {
            // Unlike the content overload, a FrameworkContentElement logical parent is never
            // climbed through here, so a control placed inside a FlowDocument stops at that
            // boundary.
            if (element.Parent is TParent) return element.Parent as TParent;

            if (element.TemplatedParent is TParent) return element.TemplatedParent as TParent; //Возможно он в шаблоне, где указан как TemplatedParent. Нетак ли?

            TParent parent = null; //Возможно нам повезет, и мы найдем нужного родителя на следующем уровне

            var elementParent = element.Parent as FrameworkElement; //Самый вероятный путь.
            if (elementParent != null)
            {
                parent = elementParent.FindParent<TParent>();
                if (parent != null) return parent;
            }

            // Reached only when the whole logical chain above failed; this lets an element inside
            // a ControlTemplate or item template reach the control that owns the template.
            var elementTemplatedParent = element.TemplatedParent as FrameworkElement; //После него, вероятность пути через TemplatedParent
            if (elementTemplatedParent != null)
            {
                parent = elementTemplatedParent.FindParent<TParent>();
                if (parent != null) return parent;
            }

            return null; //Если мы вернули null то нужного родителя не нашли
        }

        //Метод FindChild
        //Ищет в детях первый элемент нужного типа
        //(не работает для тех разновидностей панелей, которые используют шаблоны,
        //таких как ItemsControl - только для тех, которые имеют прямое содержимое
        static public TChild FindChild<TChild>(this FrameworkElement element) where TChild : class
        {
            // A ContentControl is checked before Panel; its Content itself counts as a match, but
            // the element passed in is never tested against TChild.
            if (element is ContentControl)
            {
                var contentElement = (element as ContentControl).Content;

                if (contentElement is TChild) return contentElement as TChild;
                // Non-visual content such as a string or data object ends the search with null.
                if (contentElement is FrameworkElement) return (contentElement as FrameworkElement).FindChild<TChild>();
            }
            else if (element is Panel) //Пока проверяем только детей в панели.
            {
                // Panel children are searched depth-first in Children order, so the first match in
                // a deeper subtree beats a later sibling.
                foreach (var childElement in (element as Panel).Children)
                {
                    if (childElement is TChild) return childElement as TChild;
                    if (childElement is FrameworkElement)
                    {
                        var result = (childElement as FrameworkElement).FindChild<TChild>();
                        if (result != null) return result;
                    }
                }
            }

            return null;
        }

        //Метод FindResource
        //Ищет ресурс с указанным ключом, двигаясь по дереву логических элементов вверх
        static public TResource FindResource<TResource>(this FrameworkElement element, object key) where TResource : class
        {
            // The indexer returns null for a missing key and the as-cast gives null for a wrong
            // type, so both fall through to the parents; merged dictionaries of this Resources are
            // searched by the indexer as well, application resources are not.
            var res = element.Resources[key] as TResource;
            if (res != null) return res;

            var parentElement = element.Parent as FrameworkElement; //Самый вероятный путь.
            if (parentElement != null)
            {
                res = parentElement.FindResource<TResource>(key);
                if (res != null) return res;
            }

            // Same priority as FindParent: the logical chain is exhausted before template owners
            // are tried.
            var templatedParent = element.TemplatedParent as FrameworkElement; //После него, вероятность пути через TemplatedParent
            if (templatedParent != null)
            {
                res = templatedParent.FindResource<TResource>(key);
                if (res != null) return res;
            }

            return null;            
        }
    }    
}
