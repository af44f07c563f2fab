/*
 * A setup wizard window that shows one page at a time inside mainContent and keeps the pages it
 * has left on a stack, so going back restores them with what was entered on them. Pages move the
 * wizard with the routed ApplicationCommands.Close command: a true parameter moves forward, and a
 * false one from outside the page moves back from step 2 on. GetPage picks the next page from the
 * type of the page just shown, the ExchangeType setting and ExchangeOptionsLevel. The window is
 * its own DataContext, and each page change refreshes every bound property at once. Finishing
 * saves a settings flag and closes with DialogResult true; any other close asks for confirmation
 * first.
 */
using Alnotor.Infrastructure;
using Alnotor.MobileSMARTS.Desktop;
using Alnotor.MobileSMARTS.Desktop.ViewModels;
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Alnotor.MobileSMARTS.Desktop {
    /// <summary>
    /// Interaction logic for StartWizard.xaml
    /// </summary>
    public partial class StartWizard : Window, INotifyPropertyChanged {
        public StartWizard() {
            InitializeComponent();
            // If the designed size is larger than the primary screen in either direction, the
            // window is maximized so all of it stays visible.
            if ((SystemParameters.PrimaryScreenHeight < this.Height) || (SystemParameters.PrimaryScreenWidth < this.Width)) {
                this.WindowState = System.Windows.WindowState.Maximized;
            }
            // PageHeader, ForwardButtonText, NumerationVisible and WizardStep are bound against
            // the window itself.
            this.DataContext = this;
        }

        private const int finishStep = 6;
        /// <summary>
        /// Pages left by moving forward, the latest on top; Back pops from here instead of building
        /// a new page.
        /// </summary>
        private Stack<FrameworkElement> callStack = new Stack<FrameworkElement>();
        /// <summary>
        /// The page now hosted in mainContent; null before Begin runs or when GetPage returns null.
        /// </summary>
        FrameworkElement currentPage;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// An empty name tells WPF bindings that every property may have changed, which is how
        /// OpenPage refreshes all the computed properties together.
        /// </summary>
        protected void OnPropertyChanged(string name = "") {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Window.Icon needs an ImageSource, so the icon is saved to a memory stream and decoded
        /// into a BitmapFrame; the stream is rewound first so decoding starts at its first byte.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e) {
            if (App.AppIcon != null) {
                var iconStream = new MemoryStream();
                App.AppIcon.Save(iconStream);
                iconStream.Seek(0, SeekOrigin.Begin);
                this.Icon = BitmapFrame.Create(iconStream);
            }
            Begin();
            this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        /// <summary>
        /// Step numbering shows only on the middle pages: not before the first page, on the welcome
        /// page or on the finish page.
        /// </summary>
        public bool NumerationVisible {
            get {
                if ((currentPage == null) || (currentPage is BeginWizardPage) || (currentPage is FinishPage))
                    return false;
                else
                    return true;
            }
        }

        public string ForwardButtonText {
            get {
                if (currentPage is FinishPage)
                    return "Готово";
                if (currentPage is BeginWizardPage)
                    return "Начать";
                return "Далее";
            }
        }

        int wizardStep = 0;
        /// <summary>
        /// Begin, Back and Forward change the field directly rather than this setter, and rely on
        /// the refresh that OpenPage raises afterwards.
        /// </summary>
        public int WizardStep {
            get { return wizardStep; }
            set {
                wizardStep = value;
                OnPropertyChanged();
            }
        }

        OptionsLevel exchangeOptionsLevel;
        /// <summary>
        /// Written through bindings on SelectSettingsLevelPage, whose DataContext is this window;
        /// GetPage reads it to choose ProductsBookSettingsForm for Advanced or InstallDevicePage
        /// for Basic.
        /// </summary>
        public OptionsLevel ExchangeOptionsLevel {
            get { return exchangeOptionsLevel; }
            set {
                exchangeOptionsLevel = value;
                OnPropertyChanged("ExchangeOptionsLevel");
            }
        }

        /// <summary>
        /// With currentPage still null, GetPage returns a new BeginWizardPage.
        /// </summary>
        void Begin() {
            wizardStep = 0;
            OpenPage(wizardStep, true);
        }

        /// <summary>
        /// Открывает указанный шаг мастера
        /// </summary>
        /// <param name="step">Открываемый шаг</param>
        /// <param name="forward">true - если открываем шаг вперед, false - если возвращаемся при автоматической навигации</param>
        void OpenPage(int step, bool forward) {
            // The old page is pushed only when moving forward; a page reached by going back has
            // already been popped and is not pushed again.
            if (currentPage != null) {
                this.mainContent.Children.Remove(currentPage);
                if (forward)
                    callStack.Push(currentPage);
            }
            // On a forward move the old page decides which page comes next; on a back move the
            // stack does.
            currentPage = GetPage(step, currentPage, forward);
            if (currentPage != null) {
                this.mainContent.Children.Add(currentPage);
                currentPage.Focus();
            }
            // With an empty name, the header, the forward caption and the numbering all update for
            // the new page.
            OnPropertyChanged();
        }

        public string PageHeader {
            get {
                if (currentPage == null)
                    return "";
                if (currentPage is BeginWizardPage)
                    return "Начало";
                if (currentPage is SelectConnectionTypePage)
                    return "К чему подключаемся";
                if (currentPage is ConnectOneCSettingsForm)
                    return "Настройка подключения 1С";
                if (currentPage is SelectSettingsLevelPage || currentPage is ProductsBookSettingsForm)
                    return "Настройка обмена";
                if (currentPage is InstallDevicePage)
                    return "Установка на ТСД";
                if (currentPage is LicensePage)
                    return "Получение лицензии";
                if (currentPage is FinishPage)
                    return "Завершение";
                return "";
            }
        }

        /// <summary>
        /// Возвращает страницу, которую следует показать в указанном шаге
        /// </summary>
        /// <param name="step">Шаг мастера</param>
        /// <param name="before">Предыдущий показанный шаг или null, если это первоначальный показ окна</param>
        /// <param name="forward">true - если открываем шаг вперед, false - если возвращаемся при автоматической навигации</param>
        FrameworkElement GetPage(int step, FrameworkElement before, bool forward = true) {
            // The page is chosen from the type of before, not from step.
            FrameworkElement page = null;
            if (!forward) {
                // With nothing left to go back to, null is returned and OpenPage leaves
                // mainContent empty.
                if (callStack.Count == 0)
                    return null;
                FrameworkElement afterFront = callStack.Pop();
                // The Refresh routed command lets the restored page reload its state; the page
                // keeps the DataContext it had.
                NavigationCommands.Refresh.Execute(null, afterFront);
                return afterFront;
            }
            if (before == null) {
                page = new BeginWizardPage();
            }
            else if (before is BeginWizardPage) {
                page = new SelectConnectionTypePage();
            }
            else if (before is SelectConnectionTypePage) {
                // The ExchangeType setting defaults to "OneC" and is compared without regard to
                // case.
                var connectionType = App.AppSettings.TryGetValue("ExchangeType", "OneC") as string;
                if (string.Compare(connectionType, "OneC", true) == 0) {
                    page = new ConnectOneCSettingsForm() { WizardMode = true };
                }
                else {
                    // This page binds ExchangeOptionsLevel on the window, so it returns early to
                    // keep that DataContext instead of getting itself as DataContext below.
                    page = new SelectSettingsLevelPage() { DataContext = this };
                    return page;
                }
            }
            else if (before is ConnectOneCSettingsForm) {
                page = new SelectSettingsLevelPage() { DataContext = this };
                return page;
            }
            else if ((before is SelectSettingsLevelPage) && (ExchangeOptionsLevel == OptionsLevel.Advanced)) {
                page = new ProductsBookSettingsForm() { WizardMode = true };
            }
            else if ((((before is SelectSettingsLevelPage) && (ExchangeOptionsLevel == OptionsLevel.Basic)) || (before is ProductsBookSettingsForm))) {
                page = new InstallDevicePage();
            }
            else if (before is InstallDevicePage) {
                page = new LicensePage();
            }
            else
                page = new FinishPage();
            // All pages but SelectSettingsLevelPage and restored pages bind to themselves.
            if (page != null)
                page.DataContext = page;

            return page;

        }

        /// <summary>
        /// A Close raised by the current page or by mainContent is always allowed. One from
        /// anywhere else is asked of the current page first, and a back request (false) is refused
        /// on steps 0 and 1. If the page refuses, CanExecute stays false.
        /// </summary>
        private void Close_CanExecute(object sender, CanExecuteRoutedEventArgs e) {
            if (currentPage != null) {
                if ((sender == currentPage) || (sender == this.mainContent)) {
                    e.CanExecute = true;
                }
                else {
                    bool currentPageState = ApplicationCommands.Close.CanExecute(e.Parameter, currentPage);
                    if (currentPageState) {
                        if ((e.Parameter != null) && ((bool)e.Parameter == false) && wizardStep < 2) {
                            e.CanExecute = false;
                        }
                        else
                            e.CanExecute = true;
                    }
                }
            }
            // Marked handled in every case, so the query does not bubble further up.
            e.Handled = true;
        }

        /// <summary>
        /// Forward requests come from the page or mainContent with true. A false from elsewhere on
        /// step 2 or later goes back. Anything else is sent to the current page as a forward
        /// request, so the page can handle it first.
        /// </summary>
        private void Close_Executed(object sender, ExecutedRoutedEventArgs e) {
            if (currentPage != null) {
                if ((sender == currentPage) || (sender == this.mainContent)) {
                    if ((e.Parameter != null) && ((bool)e.Parameter)) {
                        Forward();
                        e.Handled = true;
                        this.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                    }
                }
                else if ((e.Parameter != null) && ((bool)e.Parameter == false) && wizardStep >= 2) {
                    Back();
                    this.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                }
                else
                    ApplicationCommands.Close.Execute(true, currentPage);
                e.Handled = true;
            }
        }


        /// <summary>
        /// Goes back without pushing, so the page being left is discarded rather than kept on the
        /// stack.
        /// </summary>
        void Back() {
            wizardStep--;
            OpenPage(wizardStep, false);
        }

        void Forward() {
            // The finish page's forward button ends the wizard instead of opening another step.
            if (currentPage is FinishPage) {
                Finish();
                return;
            }
            wizardStep++;
            OpenPage(wizardStep, true);
        }

        void Finish() {
            try {
                // A failure while saving the settings is ignored, so the wizard still closes with
                // a true result.
                var settings = App.Instance.GetSettings();
                settings.LocalSetValue("startWizard", true);
                App.Instance.SaveSettings(settings);
            }
            catch {
            }
            this.DialogResult = true;
            this.Close();
        }

        private void BreakWizard_Click(object sender, RoutedEventArgs e) {
            // A false result still goes through OnClosing, so the user is asked to confirm.
            this.DialogResult = false;
            this.Close();
        }

        protected override void OnClosing(CancelEventArgs e) {
            // Only a close without a true result asks for confirmation; any answer but Yes cancels
            // the close.
            if (!DialogResult.HasValue || (DialogResult.Value == false)) {
                if (MessageBox.Show(this, "Прервать мастер настройки?", "", MessageBoxButton.YesNo, MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                    e.Cancel = true;
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// Focus goes back to the current page whenever the window is activated again.
        /// </summary>
        protected override void OnActivated(EventArgs e) {
            base.OnActivated(e);
            if (currentPage != null)
                currentPage.Focus();
        }
    }
}
