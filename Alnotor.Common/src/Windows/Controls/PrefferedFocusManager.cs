/*
 * Moves keyboard focus to a preferred child inside containers marked as focus selectors. Turning
 * IsFocusSelector on subscribes the container to its keyboard-focus events. When the container
 * loses focus, it stores the element that had focus in PrefferedFocusElement. When focus lands on
 * the container itself, or nothing is stored yet, focus moves to the stored element or else to the
 * first descendant marked IsPrefferedFocus. Elements that are not yet loaded get focus when their
 * Loaded event fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alnotor.Windows.Controls
{
    public static class PrefferedFocusManager
    {
        /// <summary>
        /// Marks an element as the fallback target that the visual-tree search returns.
        /// </summary>
        public static DependencyProperty IsPrefferedFocusProperty = DependencyProperty.RegisterAttached("IsPrefferedFocus",
            typeof(bool), typeof(PrefferedFocusManager), new PropertyMetadata(false));

        public static DependencyProperty IsFocusSelectorProperty = DependencyProperty.RegisterAttached("IsFocusSelector",
            typeof(bool), typeof(PrefferedFocusManager), new PropertyMetadata(false, OnIsFocusSelectorChanged));

        /// <summary>
        /// Each container's memory of its last focused element; it is written on focus loss and
        /// read first by GetPrefferedElement.
        /// </summary>
        public static DependencyProperty PrefferedFocusElementProperty = DependencyProperty.RegisterAttached("PrefferedFocusElement",
            typeof(IInputElement), typeof(PrefferedFocusManager), new PropertyMetadata(null));

        public static bool GetIsPrefferedFocus(DependencyObject element)
        {
            if(element == null)
            {
                throw new ArgumentNullException("element");
            }

            return (bool)element.GetValue(IsPrefferedFocusProperty);
        }

        public static void SetIsPrefferedFocus(DependencyObject element, bool isPrefferedFocus)
        {
            if(element == null)
            {
                throw new ArgumentNullException("element");
            }

            element.SetValue(IsPrefferedFocusProperty, isPrefferedFocus);
        }

        public static bool GetIsFocusSelector(DependencyObject element)
        {
            if(element == null)
            {
                throw new ArgumentNullException("element");
            }

            return (bool)element.GetValue(IsFocusSelectorProperty);
        }

        public static void SetIsFocusSelector(DependencyObject element, bool isFocusSelector)
        {
            if(element == null)
            {
                throw new ArgumentNullException("element");
            }

            element.SetValue(IsFocusSelectorProperty, isFocusSelector);
        }

        /// <summary>
        /// Setting the flag to false detaches the same handlers; elements that are not
        /// IInputElement are ignored.
        /// </summary>
        private static void OnIsFocusSelectorChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            var ii = element as IInputElement;
            if (ii != null)
            {
                if ((bool) e.NewValue)
                {
                    ii.GotKeyboardFocus += ii_GotKeyboardFocus;
                    ii.LostKeyboardFocus += ii_LostKeyboardFocus;
                }
                else
                {
                    ii.GotKeyboardFocus -= ii_GotKeyboardFocus;
                    ii.LostKeyboardFocus -= ii_LostKeyboardFocus;
                }
            }
        }

        private static void ii_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;
            // Once something is stored, focus arriving on a descendant is left alone; a container
            // with nothing stored redirects every incoming focus.
            if(e.NewFocus == sender || fe.GetValue(PrefferedFocusElementProperty) == null)
            {
                if(fe.IsLoaded)
                {
                    FocusPrefferedElement(sender as IInputElement);
                }
                else
                {
                    // The handler removes itself, so focus is attempted only on the first Loaded.
                    RoutedEventHandler deferredFocus = null;
                    deferredFocus = (s, args) =>
                    {
                        fe.Loaded -= deferredFocus;
                        FocusPrefferedElement(fe);
                    };
                    fe.Loaded += deferredFocus;
                }
            }
        }

        private static void ii_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            DependencyObject dobj = sender as DependencyObject;
            // OldFocus is the element losing focus, which may be a descendant, so the container
            // remembers where focus was.
            dobj.SetValue(PrefferedFocusElementProperty, e.OldFocus);
        }

        public static bool FocusPrefferedElement(IInputElement fe)
        {
            // UpdateLayout runs first so the visual tree exists before it is searched.
            if(fe is UIElement)
            {
                (fe as UIElement).UpdateLayout();
			}

			IInputElement prefferedElement = GetPrefferedElement(fe);
			// If the control itself yields nothing, its content is searched as well.
			if(prefferedElement == null && fe is ContentControl && (fe as ContentControl).Content is IInputElement)
			{
				prefferedElement = GetPrefferedElement((fe as ContentControl).Content as IInputElement);
			}

			if(prefferedElement == null)
				return false;
						
			FrameworkElement pfe = prefferedElement as FrameworkElement;
			if(pfe == null || pfe.IsLoaded)
			{
				// Non-framework elements and loaded elements are focused at once, and the result
				// of Focus is returned.
				return prefferedElement.Focus();
			}
			else
			{
				RoutedEventHandler deferredFocus = null;
				deferredFocus = (s, args) =>
				{
					pfe.Loaded -= deferredFocus;
					pfe.Focus();
				};
				pfe.Loaded += deferredFocus;
			}

			// A deferred focus is reported as true even though it has not happened yet.
			return true;
		}

		public static IInputElement GetPrefferedElement(IInputElement fe)
		{
			DependencyObject fef = fe as DependencyObject;
			if(fef == null)
			{
				return null;
			}

			object prefferedElement = fef.GetValue(PrefferedFocusElementProperty);
			if(prefferedElement != null && prefferedElement is IInputElement)
			{
				return prefferedElement as IInputElement;
			}
			else
			{
				// With nothing stored, the first marked descendant in depth-first pre-order is
				// returned.
				return EnumerateVisualTree(fef).Where(vc => vc != null && GetIsPrefferedFocus(vc as DependencyObject)).FirstOrDefault();
			}
		}

		/// <summary>
		/// Yields descendants in pre-order, not including start; a child that is not an
		/// IInputElement is skipped together with its whole subtree.
		/// </summary>
		private static IEnumerable<IInputElement> EnumerateVisualTree(DependencyObject start)
		{
			int count = VisualTreeHelper.GetChildrenCount(start);
			for(int i = 0; i < count; i++)
			{
				var child = VisualTreeHelper.GetChild(start, i) as IInputElement;
				if(child != null)
				{
					yield return child;

					foreach(var childOfChild in EnumerateVisualTree(child as DependencyObject))
					{
						yield return childOfChild;
					}
				}
			}
		}
    }
}
