/*
 * Builds a step-by-step calibration wizard window. CalibratorViewGrid is one screen: a grid of
 * text blocks and text boxes above a row of standard buttons whose clicks raise its events, and
 * Next passes the screen's named elements in CalibratorButtonClickArgs. Calibrator is one shared
 * window that shows one screen at a time, hooks each screen given to SetContent, and walks
 * previousView and nextView links for Previous, Next and Skip. When Next, Skip, Yes or No has no
 * linked screen, the window raises its own event and shows a shared wait view with the same step
 * number until the next SetContent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;

namespace Integrator.HighLevel
{
    /// <summary>
    /// Класс для калибровки, позволяет создать интерфейс для сравнительно несложного алгоритма калибровки.
    /// </summary>

    public class CalibratorButtonClickArgs : EventArgs
    {
        /// <summary>
        /// Named elements of the screen, gathered only by Next; null for the other buttons or when
        /// the screen has no named element.
        /// </summary>
        public List<FrameworkElement> data;
        /// <summary>
        /// Возвращает элемент по имени
        /// </summary>
        /// <param name="name">имя</param>
        /// <returns></returns>
        public FrameworkElement getElementByName(String name)
        {
            // Returns the first element with the given name in child order, or null when data is
            // null or no name matches.
            if (data != null)
            {
                foreach (FrameworkElement element in data)
                {
                    if (element.Name == name)
                        return element;
                }
            }
            return null;
        }
    }



    public delegate void CalibratorButtonClick(object sender, CalibratorButtonClickArgs e);
    /// <summary>
    /// Layout: MaxRow auto rows, then one star row that takes the spare height, then a button row
    /// capped at 50; MaxColumn columns of width 4* and one spare 1* column. For MaxRow 2 and
    /// MaxColumn 1 that gives rows auto, auto, star, buttons and columns 4*, 1*.
    /// </summary>
    public class CalibratorViewGrid : Grid
    {
        /// <summary>
        /// The wizard step of this screen, set by the card that builds it. The shared wait view
        /// takes the number of the screen it replaces.
        /// </summary>
        public Int32 stepNo;
        private StackPanel buttonPanel;
        /// <summary>
        /// Starts as a single space; Calibrator.header reads and writes it for the screen on
        /// display.
        /// </summary>
        public String _header = " ";
        public event CalibratorButtonClick next;
        public event CalibratorButtonClick previous;
        public event CalibratorButtonClick cancel;
        public event CalibratorButtonClick skip;
        public event CalibratorButtonClick finish;
        public event CalibratorButtonClick yes;
        public event CalibratorButtonClick no;

        /// <summary>
        /// Set by Calibrator: previousView in SetContent, nextView when Previous leaves a screen,
        /// so Next and Skip can return to it without new content.
        /// </summary>
        public CalibratorViewGrid previousView;
        public CalibratorViewGrid nextView;
        /// <summary>
        /// Создает вью на основе грида. 
        /// </summary>
        /// <param name="i_buttons">Кнопки, которые будут находится на данном экране</param>
        /// <param name="MaxRow">количество строк для текста, картинок, ввода данных. Кнопки это не касается</param>
        /// <param name="MaxColumn">количество колонок для текста, картинок, ввода данных. Кнопки это не касается</param>

        public CalibratorViewGrid(CalibratorButtons[] i_buttons, Int32 MaxRow = 0, Int32 MaxColumn = 1, Button[] specialButtons = null)
        {

            // The button panel spans only the content columns, leaving the spare right column
            // empty.
            Int32 i_numOfColButtons = MaxColumn;
            for (Int32 i = 0; i < MaxRow; i++)
            {
                RowDefinition row = new RowDefinition() { Height = GridLength.Auto };
                RowDefinitions.Add(row);
            }
            RowDefinitions.Add(new RowDefinition());

            RowDefinitions.Add(new RowDefinition() { MaxHeight = 50 });

            for (Int32 i = 0; i < MaxColumn; i++)
            {
                ColumnDefinition col = new ColumnDefinition() { Width = new GridLength(4, GridUnitType.Star) };
                ColumnDefinitions.Add(col);
            }

            ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            buttonPanel = new StackPanel() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Right, MaxHeight = 100 };
            Grid.SetColumn(buttonPanel, 0);
            Grid.SetColumnSpan(buttonPanel, i_numOfColButtons);
            // Row MaxRow + 2 lies past the last row, so the panel takes the last one;
            // PrepareColumnsAndRows moves it back to the last row when it inserts rows.
            Grid.SetRow(buttonPanel, MaxRow + 2);
            this.Children.Add(buttonPanel);

            this.Margin = new Thickness(10);
            // Special buttons are added first, so they sit to the left of the standard ones; null
            // entries are skipped.
            if (specialButtons != null && specialButtons.Length > 0)
            {
                foreach (Button button in specialButtons)
                {
                    if (button != null)
                    {
                        buttonPanel.Children.Add(button);
                    }
                }
            }
            // Standard buttons appear in the order of i_buttons.
            foreach (CalibratorButtons button in i_buttons)
            {
                Button newButton = CreateButton(button);
                buttonPanel.Children.Add(newButton);
            }
        }

        /// <summary>
        /// Cancel is marked IsCancel and Next IsDefault, so Escape and Enter press them; a value
        /// not in the switch gives a button with no text and no handler.
        /// </summary>
        private Button CreateButton(CalibratorButtons but)
        {
            Singleton_TextHandler textHandler = Singleton_TextHandler.GetInstance();
            Button newButton = new Button() { Margin = new Thickness(10), Padding = new Thickness(5), Height = 30 };

            switch (but)
            {
                case CalibratorButtons.CANCEL:
                    newButton.Click += button_ClickCancel;
                    newButton.Content = textHandler.GetText("Cancel");
                    newButton.IsCancel = true;
                    break;
                case CalibratorButtons.NEXT:
                    newButton.Click += buttonNext_Click;
                    newButton.Content = textHandler.GetText("Next");
                    newButton.IsDefault = true;
                    break;
                case CalibratorButtons.PREVIOUS:
                    newButton.Click += buttonPrevious_Click;
                    newButton.Content = textHandler.GetText("Previous");
                    break;
                case CalibratorButtons.SKIP:
                    newButton.Click += new System.Windows.RoutedEventHandler(buttonSkip_Click);
                    newButton.Content = textHandler.GetText("Skip");
                    break;
                case CalibratorButtons.FINISH:
                    newButton.Click += Finish_Click;
                    newButton.Content = textHandler.GetText("Finish");
                    break;
                case CalibratorButtons.YES:
                    newButton.Click += buttonYes_Click;
                    newButton.Content = textHandler.GetText("yes");
                    break;
                case CalibratorButtons.NO:
                    newButton.Click += buttonNo_Click;
                    newButton.Content = textHandler.GetText("no");
                    break;

                default:
                    break;
            }
            return newButton;
        }



        private void Finish_Click(object sender, RoutedEventArgs e)
        {
            if (finish != null)
                finish(sender, new CalibratorButtonClickArgs());
        }

        private void buttonSkip_Click(object sender, RoutedEventArgs e)
        {
            if (skip != null)
                skip(sender, new CalibratorButtonClickArgs());
        }

        private void buttonPrevious_Click(object sender, RoutedEventArgs e)
        {
            if (previous != null)
                previous(sender, new CalibratorButtonClickArgs());
        }

        /// <summary>
        /// Only direct children are scanned, so the buttons inside the panel are not collected;
        /// cargs.data stays null when no child has a name other than the empty string.
        /// </summary>
        private void buttonNext_Click(object sender, RoutedEventArgs e)
        {
            if (next != null)
            {

                CalibratorButtonClickArgs cargs = new CalibratorButtonClickArgs();
                foreach (FrameworkElement element in this.Children)
                {

                    if (element.Name != "")
                    {
                        if (cargs.data == null)
                            cargs.data = new List<FrameworkElement>();
                        cargs.data.Add(element);
                    }
                }
                // The routed event args, not the button, are passed as sender to the handlers.
                next(e, cargs);
            }
        }

        private void buttonYes_Click(object sender, RoutedEventArgs e)
        {
            if (yes != null)
                yes(sender, new CalibratorButtonClickArgs());
        }

        /// <summary>
        /// Without a No handler, No behaves as Next, including the collection of named elements.
        /// </summary>
        private void buttonNo_Click(object sender, RoutedEventArgs e)
        {
            if (no == null)
                this.buttonNext_Click(sender, e);
            else
                no(sender, new CalibratorButtonClickArgs());
        }

        private void button_ClickCancel(object sender, RoutedEventArgs e)
        {
            if (cancel != null)
                cancel(sender, new CalibratorButtonClickArgs());
        }

        /// <summary>
        /// The new button goes after all buttons already in the panel.
        /// </summary>
        public void AddButton(CalibratorButtons butType)
        {
            buttonPanel.Children.Add(CreateButton(butType));
        }

        /// <summary>
        /// Inserts auto rows at the top until the grid has more than row + 2 rows, so a star row
        /// and the button row stay below row + 1, and moves the button panel to the new last row
        /// each time. For a screen built with MaxRow 1 (rows auto, star, buttons), AddTextBlock at
        /// row 2 needs five rows, inserts two and puts the panel at row 4. Columns get 1* entries
        /// until index col exists.
        /// </summary>
        private void PrepareColumnsAndRows(Int32 row, Int32 col)
        {
            Int32 countRows = this.RowDefinitions.Count;
            while (this.RowDefinitions.Count <= row + 2)
            {
                this.RowDefinitions.Insert(0, new RowDefinition() { Height = GridLength.Auto });
                Grid.SetRow(buttonPanel, this.RowDefinitions.Count - 1);
            }
            while (this.ColumnDefinitions.Count <= col)
            {
                this.ColumnDefinitions.Add(new ColumnDefinition());
            }
        }

        /// <summary>
        /// Добавление текстового поля
        /// </summary>
        /// <param name="name">данные не будут переданы, если не имеют имени</param>
        /// <param name="labelText">текст лэйбла</param>
        /// <param name="row">строка</param>
        /// <param name="col">колонка</param>
        public void AddTextBox(String name, String labelText, Int32 row, Int32 col = 0, string defaultValue = null)
        {
            // The label takes row and the box row + 1, so a text box uses two rows; this call
            // keeps row + 1 above the button row.
            PrepareColumnsAndRows(row, col);
            AddTextBlock(labelText, row, col);
            // The name is what lets Next hand the box to the handler, found through
            // getElementByName.
            TextBox textBox = new TextBox { Name = name };
            textBox.Text = defaultValue != null ? defaultValue : "";
            Grid.SetColumn(textBox, col);
            Grid.SetRow(textBox, row + 1);
            this.Children.Add(textBox);
        }

        /// <summary>
        /// Добавление текстового блока
        /// </summary>
        /// <param name="text">текст</param>
        /// <param name="row">строка</param>
        /// <param name="col">колонка</param>
        public void AddTextBlock(String text, Int32 row, Int32 col = 0, String name = null)
        {
            PrepareColumnsAndRows(row, col);
            TextBlock textBlock = new TextBlock();
            textBlock.Text = text;
            textBlock.TextWrapping = TextWrapping.WrapWithOverflow;
            textBlock.Name = name;
            Grid.SetColumn(textBlock, col);
            Grid.SetRow(textBlock, row);
            this.Children.Add(textBlock);
        }
    }

    /// <summary>
    /// Interaction logic for Calibrator.xaml
    /// </summary>
    public partial class Calibrator : Window
    {
        /// <summary>
        /// Step number at which Next with no linked screen also raises finish, or closes the window
        /// when no finish handler is set.
        /// </summary>
        public static Int32 countOfSteps;


        /// <summary>
        /// Step number of the screen on display; the wait view takes over that of the screen it
        /// replaced. Needs a current view, otherwise reading it throws a NullReferenceException.
        /// </summary>
        public Int32 currentStep
        {
            get
            {
                return currentView.stepNo;
            }
        }
        public event CalibratorButtonClick next;
        public event CalibratorButtonClick finish;
        public event CalibratorButtonClick skip;
        public event CalibratorButtonClick yes;
        public event CalibratorButtonClick no;

        private CalibratorViewGrid currentView;
        private CalibratorViewGrid waitView;
        /// <summary>
        /// The single window handed out by GetInstance; null after DestroyCalibrator or after the
        /// window is closed.
        /// </summary>
        private static Calibrator calibrator;

        /// <summary>
        /// Empty while no screen is shown; the setter needs a current screen.
        /// </summary>
        public String header
        {
            get
            {
                if (currentView == null)
                    return "";
                return currentView._header;
            }
            set
            {
                currentView._header = value;
            }
        }

        /// <summary>
        /// Builds the shared wait view with only Cancel, which closes the window, and its text in
        /// row 0.
        /// </summary>
        private Calibrator()
        {
            CalibratorButtons[] waitButtons = new CalibratorButtons[] { CalibratorButtons.CANCEL };
            Singleton_TextHandler textHandler = Singleton_TextHandler.GetInstance();
            TextBlock wait = new TextBlock() { Text = textHandler.GetText("PleaseWait") };
            Grid.SetColumn(wait, 0);
            Grid.SetRow(wait, 0);
            waitView = new CalibratorViewGrid(waitButtons, 2, 1);
            waitView.Children.Add(wait);
            waitView.cancel += (object sender, CalibratorButtonClickArgs e) =>
            {
                DestroyCalibrator();
            };
            InitializeComponent();
            // A window closed by its own close button is not shown again: the next GetInstance builds a new one.
            Closed += (object sender, EventArgs e) => { if (calibrator == this) calibrator = null; };
        }

        /// <summary>
        /// Creates the window on first use or after it was destroyed or closed, and returns that
        /// same one until then.
        /// </summary>
        public static Calibrator GetInstance()
        {
            if (calibrator == null)
            {
                calibrator = new Calibrator();
            }
            return calibrator;
        }

        /// <summary>
        /// Close fires the Closed handler that clears calibrator; the field is cleared here as well
        /// for the case with no window.
        /// </summary>
        public static void DestroyCalibrator()
        {
            if (calibrator != null)
            {
                calibrator.Close();
            }
            calibrator = null;
        }

        /// <summary>
        /// Shows the wait view through the dispatcher, so it can be called from a thread other than
        /// the UI thread.
        /// </summary>
        public void SetWaitView()
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    ShowWaitView();
                }));
        }

        public void SetContent(CalibratorViewGrid view)
        {
            // Runs on the UI thread, so it is safe to call from a communication thread; the wizard
            // is shown with its first view.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (view == null)
                    return;

                // The screen's buttons are routed to the window's handlers, which choose between a
                // linked screen and raising the window's own events.
                view.next += new CalibratorButtonClick(view_next);
                view.finish += new CalibratorButtonClick(view_finish);
                view.skip += new CalibratorButtonClick(view_skip);
                view.no += View_no;
                view.yes += new CalibratorButtonClick(view_yes);
                // Links back to the current view so Previous can return to it; in place of the
                // wait view, to the screen that the wait view replaced.
                view.previousView = currentView == waitView ? waitView.previousView : currentView;
                view.cancel += (object sender, CalibratorButtonClickArgs e) =>
                {
                    DestroyCalibrator();
                };
                view.previous += new CalibratorButtonClick(view_previous);

                currentView = view;
                gridContent.Content = view;
                // The screen is capped at the window's height; Show makes the window visible with
                // the first screen.
                view.MaxHeight = this.Height;
                this.UpdateLayout();
                this.Show();
            }
            ));

        }

        /// <summary>
        /// Shows the wait view in place of the current screen; it keeps that screen's step number.
        /// </summary>
        private void ShowWaitView()
        {
            // Copying stepNo keeps currentStep unchanged while waiting; previousView is kept when
            // the wait view is already shown, so Previous still returns to the last real screen.
            waitView.stepNo = currentView.stepNo;
            if (currentView != waitView) waitView.previousView = currentView;
            currentView = waitView;
            gridContent.Content = waitView;
        }

        /// <summary>
        /// No forwards the screen's args to the window's no event, then the wait view is shown.
        /// </summary>
        private void View_no(object sender, CalibratorButtonClickArgs e)
        {
            if (no != null) no(sender, e);
            ShowWaitView();
        }

        /// <summary>
        /// Yes passes fresh args, so the screen's elements are not forwarded; the wait view follows
        /// in every case.
        /// </summary>
        private void view_yes(object sender, CalibratorButtonClickArgs e)
        {
            if (yes != null) yes(sender, new CalibratorButtonClickArgs());
            ShowWaitView();
        }

        private void view_finish(object sender, CalibratorButtonClickArgs e)
        {
            if (finish != null)
                finish(sender, e);
        }

        /// <summary>
        /// With a linked screen Skip just moves to it, raising nothing; otherwise it raises skip
        /// with the window as sender and waits.
        /// </summary>
        private void view_skip(object sender, CalibratorButtonClickArgs e)
        {
            if (currentView.nextView == null)
            {
                if (skip != null) skip(this, new CalibratorButtonClickArgs());
                ShowWaitView();
                return;
            }
            currentView = currentView.nextView;
            gridContent.Content = currentView;
        }

        /// <summary>
        /// The left screen becomes the previous one's nextView, so a later Next or Skip shows it
        /// again without asking the handlers for content.
        /// </summary>
        private void view_previous(object sender, CalibratorButtonClickArgs e)
        {
            CalibratorViewGrid leftView = this.currentView;
            currentView = leftView.previousView;
            currentView.nextView = leftView;
            gridContent.Content = currentView;
        }

        /// <summary>
        /// Walks a forward link without raising events. With none, on the step equal to
        /// countOfSteps it first raises finish or closes the window, and then, in every case,
        /// raises next and shows the wait view. For countOfSteps 3 and a screen with stepNo 3,
        /// finish and next are both raised.
        /// </summary>
        private void view_next(object sender, CalibratorButtonClickArgs e)
        {
            if (currentView.nextView == null)
            {
                if (countOfSteps == this.currentStep)
                {
                    if (finish != null)
                        finish(sender, e);
                    else
                        DestroyCalibrator();
                }
                if (next != null) next(sender, e);
                ShowWaitView();
                return;
            }
            currentView = currentView.nextView;
            gridContent.Content = currentView;
        }

        /// <summary>
        /// Gets or sets the window's v_device image element.
        /// </summary>
        public Image devicePicture
        {
            get { return v_device; }
            set { v_device = value; }
        }
    }
}
