/*
 * Turns a table of measured laser power against target percentages into a 1025-entry correction
 * table of integers from 0 to 65535, plots it, and loads or saves it as a .pcl text file. Edits in
 * the grid, the update button, the smoothing slider or the add and delete commands change
 * Measurements and then call calculateCurve. That method fits an Akima spline through the points
 * and passes the sampled curve to invertCurve, which fills the plotted point collections and, when
 * saving, the file. The point count, maximum power and smoothing factor are fields shared by every
 * step, and their properties mirror them into text boxes and the slider. The isEdited flags on the
 * rows decide whether calculateCurve does any work, and calculateCurve clears them at the end.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MathNet.Numerics.Interpolation;
using SPICE3PowerCalibrator.Properties;

namespace SPICE3PowerCalibrator
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Number of entries in the output table, indexed 0 to 1024, which is also the graph's
        /// coordinate range on both axes.
        /// </summary>
        private const int _SizeOutput = 1025;
        //The laser-link-card needs to receive an integer between 0x0000 and 0xFFFF (65535)
        private const Double _MaxValue = 65535.0;
        /// <summary>
        /// Written as the Version header line. OpenFile treats a file as version 1, with commas as
        /// decimal separators, until it reads a version of 2 or more.
        /// </summary>
        private const int _FileVersion = 2;
        /// <summary>
        /// Backing field of FileName. Null or empty means the data has no file yet, so Save falls
        /// through to Save As.
        /// </summary>
        private string _FileName;
        private bool _IsDirty;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Rows of the grid, in target order. Their count is kept equal to _SizeInput by every
        /// method that adds or removes rows.
        /// </summary>
        public ObservableCollection<Measurement> Measurements { get; set; } = new ObservableCollection<Measurement>();
        /// <summary>
        /// The diagonal from (0,0) to (1024,1024), against which the result curve can be compared.
        /// </summary>
        public ObservableCollection<Point> Identity { get; } = new ObservableCollection<Point>();
        /// <summary>
        /// Output index against the sample position chosen by invertCurve, on the 0 to 1024 scale.
        /// </summary>
        public ObservableCollection<Point> CurveResultPoints { get; } = new ObservableCollection<Point>();
        /// <summary>
        /// The spline through the measurements, resampled to one point per output index and scaled
        /// to 0 to 1024.
        /// </summary>
        public ObservableCollection<Point> CurveMesuredPoints { get; } = new ObservableCollection<Point>();

        /// <summary>
        /// Setting the name refreshes the window title, so the title always shows the current file.
        /// </summary>
        private string FileName {
            get => _FileName;
            set
            {
                _FileName = value;
                updateTitle();
            }
        }
        /// <summary>
        /// Like FileName, each change refreshes the title, which adds a '*' when this is true.
        /// </summary>
        private bool IsDirty {
            get => _IsDirty;
            set
            {
                _IsDirty = value;
                updateTitle();
            }
        }

        public MainWindow()
        {
            // The property setters called below write into tbSize, tbPower and slSmoothing, so
            // they must run after InitializeComponent has created those controls.
            InitializeComponent();
            Loaded += onLoad;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            // Restore the last configuration, if none were saved use the defaults
            SizeInput = Settings.Default.Size;
            // MaxPower is set before the saved rows are rebuilt, because the appended rows below
            // are computed from _MaxPower.
            MaxPower = Settings.Default.Power;
            SmoothingFactor = Settings.Default.SmoothingFactor;

            //Draw the 45° line used to judge the quality of the calibration
            for (int i = 0; i < _SizeOutput; i++)
            {
                Identity.Add(new Point(i, i));
            }
            // Raised once the collection is full so that bindings read the complete diagonal.
            NotifyPropertyChanged("Identity");


            // Check if there was a measured curve saved during the last session.
            // If not a new one is created
            if (Settings.Default.Actual != "" && Settings.Default.Target != "")
            {
                //Reload the mesuremntes
                FileVersionInfo v = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                // Commas are turned into points before parsing with the invariant culture only
                // when the running assembly's file version is 1.0 or 1.1.
                bool updateCulture = (v.FileMajorPart == 1 && v.FileMinorPart <= 1);
                // The saved values are '|'-separated lists written by save with the invariant
                // culture. A part that does not parse throws here, in the constructor.
                var a = Settings.Default.Actual.Split('|').Select(s=> double.Parse(
                        updateCulture ? s.Replace(',', '.') : s, 
                        CultureInfo.InvariantCulture)
                    ).ToArray();
                var t = Settings.Default.Target.Split('|').Select(s => double.Parse(
                        updateCulture ? s.Replace(',', '.') : s,
                        CultureInfo.InvariantCulture)
                    ).ToArray();

                //Set them in GUI
                Measurements.Clear();
                // When either list is empty, btUpdate_Click with a null sender rebuilds an evenly
                // spaced, ideal table of _SizeInput rows.
                if (a.Count() == 0 || t.Count() == 0)
                {
                    // if no config was loaded recreate it with the newly input curve size
                    btUpdate_Click(null, null);
                }
                else
                {
                    // Exactly _SizeInput rows are built. Saved pairs beyond that count are
                    // dropped, and missing ones are filled in by the else branch.
                    for (int i = 0; i < _SizeInput; i++)
                    {
                        // The target for row i is spaced evenly from 0 to _MaxPower. For example,
                        // with 100 and 11 rows, row 4 gets 40.
                        var target = _MaxPower / (_SizeInput - 1) * i;
                        if (i < a.Count() && i < t.Count())
                        {
                            // Row i pairs the saved target with the saved measured power at the
                            // same index.
                            Measurements.Add(new Measurement(t[i], a[i]));
                        }
                        else // the range is appended if the input size is increased or inputs are missing
                        {
                            Measurements.Add(new Measurement(Math.Round(target, 2)));
                        }
                    }
                    // ItemsSource is cleared and set again so that the grid rebinds to the rebuilt
                    // collection.
                    gdMesurements.ItemsSource = null;
                    gdMesurements.ItemsSource = Measurements;
                }
                // Draws the curves for the restored rows. It returns without work unless some row
                // is flagged as edited.
                calculateCurve();
            }
            else
            {
                btUpdate_Click(null, null);
            }
            updateTitle();
        }

        private void updateTitle()
        {
            // Gives, for example, "Product - data.pcl*". Only the file name is shown, not its
            // folder, and "<no file>" when none is set.
            Title = string.Format("{0} - {1}{2}", System.Windows.Forms.Application.ProductName,
                    string.IsNullOrEmpty(_FileName) ? "<no file>" : System.IO.Path.GetFileName(_FileName),
                    IsDirty ? "*" : "");
        }

        private void NotifyPropertyChanged(String info)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }

        private void onLoad(Object sender, RoutedEventArgs e)
        {
            // Grid lines and labels are drawn only after load, because DrawLabelsX needs the
            // viewbox's ActualWidth, which is set only after layout.
            DrawLabelsGrid();
        }

        private void DrawLabelsGrid()
        {
            // Both graphs get the same grid and X labels. Only the Y labels differ: the measured
            // graph is labelled in power units and the result graph in percent.
            DrawGrid(_SizeInput, gdGraphMesured);
            DrawGrid(_SizeInput, gdGraphResult);

            DrawLabelsX(_SizeInput, vbGraphMesured);
            DrawLabelsX(_SizeInput, vbGraphResult);
            DrawLabelsY(_SizeInput, vbGraphMesured, true);
            DrawLabelsY(_SizeInput, vbGraphResult, false);
        }

        //Command managment
        private void Open_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            OpenFolder(null);
        }
        /// <summary>
        /// A null path leaves the dialog's default folder in place. A cancelled dialog changes
        /// nothing.
        /// </summary>
        public void OpenFolder(String path)
        {
            // Configure open file dialog box
            var dlg = new OpenFileDialog();
            dlg.Title = "Open Power Calibration File";
            dlg.Filter = "Power Calibration Files|*.pcl|All Files|*.*";
            dlg.DefaultExt = ".pcl";
            if (path != null)
                dlg.InitialDirectory = path;

            // Show open file dialog box
            bool? result = dlg.ShowDialog();

            // Process open file dialog box results
            if (result != true)
            {
                return;
            }

            OpenFile(dlg.FileName);
        }
        public void OpenFile(String fileName)
        {
            // The name is set before reading, so the title shows this file even if parsing later
            // throws.
            FileName = fileName;
            List<Double> arr = new List<Double>();

            //the data tranferred by course card is below 0xffff(65535) so no larger integers are required
            String currentLine;
            // Starts at 1, so commas are replaced on every line read before a Version line of 2 or
            // more.
            int fileVersion = 1;
            List<Double> mesuredPower = new List<Double>();
            List<Double> targetPower = new List<Double>();

            using (StreamReader file = new StreamReader(fileName))
            {
                while ((currentLine = file.ReadLine()) != null)
                {
                    try
                    {
                        if (fileVersion < 2)
                            currentLine = currentLine.Replace(',', '.');
                        // Reading stops at the first line after both lists have been found, so the
                        // integer table that follows the header is skipped.
                        if (mesuredPower.Count() > 0 && targetPower.Count() > 0)
                            break;
                        // An empty line makes currentLine[0] throw, which the catch below turns
                        // into an IOException.
                        if (currentLine[0] == '#') continue; // ignore comments
                        // Keys are matched case-insensitively anywhere in the line, and the value
                        // is the text after the first '='. A LaserPower value that does not parse
                        // keeps the current power.
                        if (currentLine.ToLower().Contains("laserpower"))
                        {
                            Double power = MaxPower;
                            if (Double.TryParse(currentLine.Split('=')[1], NumberStyles.Float, CultureInfo.InvariantCulture, out power))
                            {
                                MaxPower = power;
                            }
                            continue;
                        }
                        if (currentLine.ToLower().Contains("version"))
                        {
                            // A Version value that does not parse falls back to 1, so commas on
                            // later lines are still turned into points.
                            if (!int.TryParse(currentLine.Split('=')[1], out fileVersion))
                            {
                                // default to version one if the parsing fails
                                fileVersion = 1;
                            }
                            continue;
                        }
                        if (currentLine.ToLower().Contains("measurementpoints"))
                        {
                            // The targets are percentages and the measured powers are in power
                            // units, both as '|'-separated invariant numbers, matching what
                            // writeHeader writes.
                            targetPower = currentLine.Split('=')[1].Split('|').Select(s => Double.Parse(s, CultureInfo.InvariantCulture)).ToList();
                            continue;
                        }
                        if (currentLine.ToLower().Contains("measuredpower"))
                        {
                            mesuredPower = currentLine.Split('=')[1].Split('|').Select(s => Double.Parse(s, CultureInfo.InvariantCulture)).ToList();
                            continue;
                        }
                        if (currentLine.ToLower().Contains("smoothingfactor"))
                        {
                            int factor = SmoothingFactor;
                            // A factor that does not parse leaves SmoothingFactor, and with it the
                            // slider, unchanged.
                            if (int.TryParse(currentLine.Split('=')[1], out factor))
                            {
                                SmoothingFactor = factor;
                            }
                            continue;
                        }

                        // add measured power values
                        arr.Add(Convert.ToInt32(currentLine));
                    }
                    catch (Exception e)
                    {
                        // Every parse failure, including a missing '=' or a non-numeric table
                        // line, is rethrown as an IOException naming the file, with the original
                        // exception kept as the inner exception.
                        throw new IOException(string.Format
                            ("Error reading calibration file: {0}\nThe following error occurred:\n", fileName), e);
                    }
                }
            }

            //set values of actual power range
            //if all required information was found set the values
            //otherwise try to recreate it from the curve
            if (mesuredPower.Count() > 0 && targetPower.Count() > 0)
            {
                // The row count follows the measured list. Each row i takes targetPower[i] as its
                // target.
                SizeInput = mesuredPower.Count();
                Measurements.Clear();
                for (int i = 0; i < mesuredPower.Count(); i++)
                {
                    Measurements.Add(new Measurement(targetPower[i], mesuredPower[i]));
                }
                gdMesurements.ItemsSource = null;
                gdMesurements.ItemsSource = Measurements;
                calculateCurve();
            }
            else
            {
                // Without the header, the stored output table is inverted again with a factor of
                // 1. This gives back an approximation of the measured curve on the 0 to 1024 grid.
                var curve = invertCurve(1, arr.ToArray());
                for (int i = 0; i < _SizeInput; i++)
                {
                    // Row i reads the recovered curve at grid index 1024*i/(_SizeInput-1) and
                    // turns the raw value back into power. For example, with 11 rows, row 5 reads
                    // index 512, and a value of 32767 at power 100 gives 50.
                    Measurements[i].Actual = Math.Round(curve[(1024 * i) / (_SizeInput - 1)] * _MaxPower / _MaxValue, 2);
                }
                MessageBox.Show("Data will be recreated and may not be identical with the original data.", "Header not found");
            }
            // These steps run for both branches. The curve and the grid, whose line count depends
            // on the new rows, are redrawn from the loaded data.
            gdMesurements.ItemsSource = null;
            gdMesurements.ItemsSource = Measurements;
            calculateCurve();
            DrawLabelsGrid();
        }

        private void Save_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // A file that is already known is overwritten without a dialog.
            if (!string.IsNullOrEmpty(FileName))
            {
                save(FileName);
                return;
            }
            SaveAs_Executed(sender, e);
        }
        private void SaveAs_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Show save file dialog box
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Title = "Save Power Calibration File";
            dlg.Filter = "Power Calibration Files|*.pcl|All Files|*.*";
            dlg.DefaultExt = ".pcl";
            // Proposes the current file name, without its folder, as the default.
            dlg.FileName = System.IO.Path.GetFileName(FileName);
            bool? result = dlg.ShowDialog();

            // Process save file dialog box results
            if (result != true)
            {
                return;
            }

            save(dlg.FileName);
        }
        private void Exit_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            this.Close();
        }
        private void Documentation_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            bool found = false;
            // Searches only the working directory, and opens every PDF whose path contains "APP",
            // not just the first one.
            foreach (string file in Directory.GetFiles(".", "*.pdf"))
                if (file.Contains("APP"))
                {
                    System.Diagnostics.Process.Start(file);
                    found = true;
                }
            if (!found)
            {
                MessageBox.Show("Documention not found.",
                    "Documentation");
            }
        }

        private void About_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            AboutDialog about = new AboutDialog();
            about.Show();
        }

        private void DrawGrid(int size, object parent)
        {
            // The grid's last two children are the label canvases. All children before them are
            // earlier lines, and they are removed on every redraw.
            Grid uiElement = parent as Grid;
            int count = uiElement.Children.Count;

            //Remove old lines, keeping the referece canvases for the labels
            for (int i = 0; i < count - 2; i++)
            {
                // RemoveAt(0) is repeated count-2 times, so the two canvases at the end remain.
                uiElement.Children.RemoveAt(0);
            }

            //Create brushes for drawing
            var normalLineBrush = new SolidColorBrush();
            normalLineBrush.Color = Colors.Gray;
            normalLineBrush.Freeze();
            var majorLineBrush = new SolidColorBrush();
            majorLineBrush.Color = Colors.Black;
            majorLineBrush.Freeze();

            //Draw horicontal lines
            int lines = GetLinesY(size);
            // Horizontal lines are spaced 1024/(size-1) apart, the same spacing as the vertical
            // lines. GetLinesY may add lines above 1024 when measured power exceeds the top
            // target.
            for (int i = 0; i < lines; i++)
            {
                var line = new Line();
                // The first line of each direction is drawn black and extends past the origin,
                // forming the axes.
                line.X1 = (i == 0 ? -10 : 0);
                line.Y1 = line.Y2 = 1024 / ((double)size - 1) * i;
                line.X2 = 1024;
                line.StrokeThickness = 3;
                line.Stroke = i != 0 ? normalLineBrush : majorLineBrush;
                // Inserting at index 0 keeps the label canvases last, which DrawGrid relies on for
                // its next cleanup.
                uiElement.Children.Insert(0, line);
            }

            // Height of the topmost horizontal line. For example, 11 points with 14 lines gives
            // 1024*13/10 = 1331.2.
            double maxActual = 1024 * (lines - 1) / (double)(size - 1);
            //Draw vertical lines
            for (int i = 0; i < size; i++)
            {
                var line = new Line();
                line.X1 = line.X2 = 1024 / ((double)size - 1) * i;
                line.Y1 = (i == 0 ? -15 : 0);
                line.Y2 = maxActual;
                line.StrokeThickness = 2;
                line.Stroke = i != 0 ? normalLineBrush : majorLineBrush;
                uiElement.Children.Insert(0, line);
            }

            //Draw axis arrow tips
            for (int dir = 0; dir < 2; dir++)
            {
                // Two short strokes at (1024,0) form the arrow tip on the X axis, and two at the
                // top of the Y axis form the other. dir flips their side.
                Line line = new Line();
                line.X1 = 1024;
                line.Y1 = 0;
                line.X2 = line.X1 - 15;
                line.Y2 = 10 * (dir == 0 ? 1 : -1);
                line.Stroke = majorLineBrush;
                line.StrokeThickness = 2;
                uiElement.Children.Insert(0, line);

                line = new Line();
                line.X1 = 0;
                line.Y1 = maxActual;
                line.X2 = 5 * (dir == 0 ? 1 : -1);
                line.Y2 = line.Y1 - 20;
                line.Stroke = majorLineBrush;
                line.StrokeThickness = 2;
                uiElement.Children.Insert(0, line);
            }
        }

        private int GetLinesY(int size)
        {
            // Max throws an InvalidOperationException when Measurements is empty.
            var max = Measurements.Select(x => x.Actual).Max();
            // The highest target converted to power units. For example, a top target of 100% at
            // power 50 gives 50.
            var greatest = Measurements.Select(x => x.Target).Max() * _MaxPower / 100.0;
            int lines = size;
            if (max > greatest)
            {
                // With 11 points, a top target of 50 and a maximum measured power of 60, this
                // gives ceil(11*60/50) = 14 lines.
                lines = (int)Math.Ceiling(lines * max / greatest);
            }
            return lines;
        }
        private void DrawLabelsX(int size, Object parent)
        {
            // More than 11 labels would crowd the axis, so reduceSize picks a smaller label count
            // from the factors of size+1.
            if (size > 11)
            {
                size = reduceSize(size);
            }
            Viewbox viewbox = parent as Viewbox;
            Grid grid = viewbox.Parent as Grid;
            Canvas canvas = new Canvas();
            // The X labels go on the first Canvas found among the grid's children. If none exists,
            // they go on the new, detached canvas and are not shown.
            foreach (var child in grid.Children)
            {
                if (child.GetType() == typeof(Canvas))
                {
                    canvas = child as Canvas;
                    break;
                }
            }
            // The last 15 units of width are left free, and the last label is moved 8 units left
            // so that it stays inside the view.
            double width = viewbox.ActualWidth - 15;

            //Remove the old labels
            canvas.Children.Clear();

            var brush = new SolidColorBrush();
            brush.Color = Colors.Black;
            brush.Freeze();

            //Draw the labels
            for (int i = 0; i < size; i++)
            {
                TextBlock textBlock = new TextBlock();
                // Labels run from 0 to 100 percent. For example, with 5 labels they read 0, 25,
                // 50, 75 and 100.
                textBlock.Text = Math.Round(100 / ((double)size - 1) * i, 0).ToString();
                textBlock.Foreground = brush;
                var left = i * width / (size - 1) - (i != size - 1 ? 0 : 8);
                Canvas.SetLeft(textBlock, left);
                canvas.Children.Add(textBlock);
            }
        }

        private void DrawLabelsY(int size, Viewbox viewbox, bool absolute)
        {
            Grid grid = viewbox.Parent as Grid;
            Canvas canvas = new Canvas();
            int count = 0;
            // The Y labels go on the second Canvas child of the grid, counted in child order.
            foreach (var child in grid.Children)
            {
                if (child.GetType() == typeof(Canvas))
                {
                    count++;
                    if (count == 2)
                    {
                        canvas = child as Canvas;
                        break;
                    }
                }
            }
            // Uses the viewbox's set Height, not its ActualHeight, with 10 units left free.
            double height = viewbox.Height - 10;

            //Remove the old labels
            canvas.Children.Clear();
            var brush = new SolidColorBrush();
            brush.Color = Colors.Black;
            brush.Freeze();

            // the scable has a certain margin, so the maxima differs
            int lines = GetLinesY(size);
            // The top label scales with the extra lines. For example, power 50, 14 lines and 11
            // points give 50*13/10 = 65.
            var max = (absolute ? _MaxPower : 100) * (lines - 1) / (size - 1);
            //Draw the labels
            for (int i = 1; i < lines; i++)
            {
                TextBlock textBlock = new TextBlock();
                textBlock.Text = Math.Round(max / (lines - 1) * i, 0).ToString();
                textBlock.Foreground = brush;
                Canvas.SetBottom(textBlock, i * height / (lines - 1));
                Canvas.SetRight(textBlock, 0);
                canvas.Children.Add(textBlock);
            }
        }

        private void btUpdate_Click(object sender, RoutedEventArgs e)
        {
            // if any measured value differs from the ideal value set to dirty
            bool isDirty = false;
            // Compared with the ideal linear table. The answer is needed later only to decide
            // whether to warn before rows are discarded.
            foreach (Measurement m in Measurements)
            {
                if (m.Actual != m.Target * _MaxPower / 100)
                {
                    isDirty = true;
                    break;
                }
            }

            bool resetValues = false;
            int tmpSize = 11;
            // When parsing fails, TryParse sets tmpSize to 0, so the initializer of 11 has no
            // effect. The comparison below then reports a change and the size is raised to 5.
            int.TryParse(tbSize.Text, out tmpSize);

            //Update the curve
            if (tmpSize != _SizeInput)
            {
                resetValues = true;
            }

            if (tmpSize < 5)
            {
                tmpSize = 5;
            }

            double tmpPower = 100;
            // On a failed parse TryParse leaves 0, which would divide by zero; keep the power.
            if (!double.TryParse(tbPower.Text, out tmpPower))
            {
                tmpPower = _MaxPower;
            }

            //if the range is changed adjust the acutal power, otherwise recalculate
            if (tmpPower != _MaxPower)
            {
                // if one of the values isn't 0% ask user what should be done and set the values 
                // or flag the measurement as edited to save it later
                if (MessageBox.Show("Scale the measured values?", "", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // Yes rescales every measured value by new power over old power. For example,
                    // going from 100 to 200 doubles each value.
                    foreach (Measurement m in Measurements)
                    {
                        m.Actual *= tmpPower / MaxPower;
                    }
                }
                else
                {
                    foreach (Measurement m in Measurements)
                    {
                        // No keeps the values but flags every row, so that calculateCurve redraws
                        // the curve against the new power.
                        m.isEdited = true;
                    }
                }
                // When the power changes, any change of size in the same call is ignored.
                MaxPower = tmpPower;
            }
            else
            {
                //recaulculate if parameter is manually reapplied or changed
                // -> return if it wasn't specified
                if (!(resetValues || sender == null))
                {
                    return;
                }
                //discarding measurements if size is being modified
                if (isDirty && MessageBox.Show(
                    "Changing the number of mesurement points will discard your data.\nContiniue?",
                    "WARNING", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                {
                    // Cancelling puts the old size back into the text box and keeps all rows.
                    tbSize.Text = _SizeInput.ToString();
                    return;
                }
                SizeInput = tmpSize;
                Measurements.Clear();
                for (int i = 0; i < _SizeInput; i++)
                {
                    // Targets are spaced evenly in percent and the measured values are set to the
                    // ideal linear power. For example, 5 points at power 200 give targets 0, 25,
                    // 50, 75, 100 and values 0, 50, 100, 150, 200.
                    double target = 100.0 / (_SizeInput - 1.0) * i;
                    Measurements.Add(new Measurement(
                        Math.Round(target, 2),
                        Math.Round(target * _MaxPower / 100, 2)));
                }
            }

            //Redraw the mesurement
            gdMesurements.ItemsSource = null;
            gdMesurements.ItemsSource = Measurements;
            calculateCurve();

            // The grid is redrawn in full because both the point count and GetLinesY may have
            // changed.
            DrawGrid(_SizeInput, gdGraphMesured);
            DrawGrid(_SizeInput, gdGraphResult);
            DrawLabelsY(_SizeInput, vbGraphMesured, true);
            DrawLabelsY(_SizeInput, vbGraphResult, false);
            DrawLabelsX(_SizeInput, vbGraphMesured);
            DrawLabelsX(_SizeInput, vbGraphResult);
        }
        private void save(String fileName)
        {
            FileName = fileName;
            // collect the target and actual values of the measurements
            var target = new Double[Measurements.Count];
            var actual = new Double[Measurements.Count];
            for (int i = 0; i < Measurements.Count; i++)
            {
                target[i] = Measurements[i].Target;
                actual[i] = Measurements[i].Actual;
            }

            //save settings to the user settings of the app
            Settings.Default.Size = _SizeInput;
            Settings.Default.Power = _MaxPower;

            // store the calibration points as '|' separated lists
            Settings.Default.Actual = String.Join("|", actual.Select(i => i.ToString(CultureInfo.InvariantCulture)).ToArray());
            Settings.Default.Target = String.Join("|", target.Select(i => i.ToString(CultureInfo.InvariantCulture)).ToArray());
            Settings.Default.SmoothingFactor = SmoothingFactor;

            // save the settings
            Settings.Default.Save();
            // Also recomputes the curve, at the finer save resolution, and writes the file.
            calculateCurve(true, fileName);
            IsDirty = false;
        }

        private void calculateCurve()
        {
            calculateCurve(false, null);
        }

        private void calculateCurve(Boolean save, String path)
        {
            // the target values must be unique
            HashSet<Double> set = new HashSet<double>();
            // Targets are checked first, because the spline needs distinct x values. A repeated
            // target throws before any collection is changed.
            foreach (Measurement m in Measurements)
            {
                if (set.Contains(m.Target))
                {
                    throw new ArgumentException(String.Format(
                        "Target values must be unique. Target {0} is listed multiple times.", m.Target));
                }
                set.Add(m.Target);
            }

            // if no curve value has changed don't recalculate the curve
            bool isEdited = false;
            foreach (Measurement m in Measurements)
            {
                if (m.isEdited == true)
                {
                    isEdited = true;
                    break;
                }
            }
            // Without edited rows the curves stay as they are. Saving always recomputes, so the
            // file matches the current rows.
            if (!isEdited && !save)
                return;

            //Scale the measurements to the raw value range
            var x = new double[Measurements.Count];
            var y = new double[Measurements.Count];
            for (int i = 0; i < Measurements.Count; i++)
            {
                // Both axes are mapped to 0 to 65535. For example, a target of 50% gives 32767.5,
                // and an actual of 25 at power 100 gives 16383.75.
                x[i] = Measurements[i].Target / 100.0 * _MaxValue;
                y[i] = Measurements[i].Actual / _MaxPower * _MaxValue;
            }

            // create a smooth loss less interpolation between the points
            CubicSpline interpolation = CubicSpline.InterpolateAkimaSorted(x, y);

            // Interpolate finer than the output resolution, even finer for saving the file
            int interpolationFactor = save ? 10 : 4;
            // With factor 4 the spline is sampled at 4100 points, and with 10 at 10250, spread
            // evenly over 0 to 65535.
            var values = new double[_SizeOutput * interpolationFactor];
            double x2 = 0;
            CurveMesuredPoints.Clear();
            for (int i = 0; i < _SizeOutput * interpolationFactor; i++)
            {
                x2 = i * _MaxValue / (_SizeOutput * interpolationFactor - 1);
                values[i] = interpolation.Interpolate(x2);
                // Every factor-th sample gives one plotted point per output index, 0 to 1024. Its
                // value is scaled to the same grid, so 65535 maps to about 1024.75 at factor 4.
                if (i % interpolationFactor == 0)
                {
                    // only create a point if the test point is an input point
                    CurveMesuredPoints.Add(new Point(
                        i / interpolationFactor,
                        values[i] / _MaxValue * (_SizeOutput * interpolationFactor - 1) / interpolationFactor));
                }
            }

            // Determine the output values for each raw value
            Point[] curveResultPoints;
            // Each output index is mapped back to a sample position, giving both the raw table and
            // the plotted result points.
            var converted = invertCurve(interpolationFactor, values, out curveResultPoints);
            CurveResultPoints.Clear();
            foreach (var point in curveResultPoints)
                CurveResultPoints.Add(point);

            // Both notifications are raised by name so that the bound plots redraw.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CurveResultPoints"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CurveMesuredPoints"));

            // save the file
            if (save)
            {
                // The file is overwritten. The header comes first, followed by the 1025 table
                // entries, one per line.
                using (StreamWriter file = new StreamWriter(path))
                {
                    // write the parameter settings as a header to the calibration file
                    // which will be ignored byte the instrument
                    writeHeader(file);
                    // write the powervalues to the file
                    foreach (int i in converted)
                        file.WriteLine(Math.Min(_MaxValue, Math.Max(0, i)));
                }
            }

            // remove all done edited flags
            foreach (Measurement m in Measurements)
            {
                // Clearing the flags makes later calls return early until a row is edited again.
                m.isEdited = false;
            }
        }

        private void writeHeader(StreamWriter file)
        {
            // OpenFile skips lines that start with '#' and reads the keyed lines below. Version
            // comes first, so no later line has its commas replaced.
            file.WriteLine("# The calibration values for the card are stored as int[1025] from 0 to 65535");
            file.WriteLine("# The following parameters are stored for opening the file in the SPICE3PowerCalibrator");
            file.WriteLine("Version = " + _FileVersion.ToString());
            file.WriteLine("LaserPower = " + _MaxPower.ToString(CultureInfo.InvariantCulture));
            file.WriteLine("SmoothingFactor = " + Settings.Default.SmoothingFactor.ToString());
            // The lists are the '|'-separated strings that save has just stored.
            file.WriteLine("MeasurementPoints = " + Settings.Default.Target);
            file.WriteLine("MeasuredPower = " + Settings.Default.Actual);
            file.WriteLine("# PowerArray");
        }

        private int[] invertCurve(int interpolationFactor, Double[] values)
        {
            Point[] points;
            return invertCurve(interpolationFactor, values, out points);
        }

        /// <summary>
        /// For each of the 1025 output levels, the method searches values for the sample closest to
        /// that level and uses the sample's position as the output. values may be longer than 1025
        /// by interpolationFactor.
        /// </summary>
        private int[] invertCurve(int interpolationFactor, Double[] values, out Point[] curveResultPoits)
        {
            int last = 0;
            // Also cleared here because OpenFile calls the two-argument overload directly.
            // calculateCurve clears it again before refilling it.
            CurveResultPoints.Clear();
            curveResultPoits = new Point[_SizeOutput];
            int[] converted = new int[_SizeOutput];
            double min;
            double diff;

            // set output values up to 50% power from the middle down to zero
            double check = 0;
            // The lower half, indexes 512 down to 0, scans the samples from the end towards the
            // start.
            for (int i = _SizeOutput / 2; i >= 0; i--)
            {
                // The level to match is in raw units. For example, index 512 gives 512*65535/1024
                // = 32767.5.
                check = i * _MaxValue / (_SizeOutput - 1);
                min = double.MaxValue;
                last = 0;

                for (int j = values.Count() - 1; j >= 0; j--)
                {
                    diff = Math.Abs(values[j] - check);
                    if (diff < min)
                    {
                        // A closer sample in the lower half of values is taken only within
                        // _SmoothingFactor*interpolationFactor samples below the current choice.
                        // At 55 and 4, that is 220 samples. In the upper half any closer sample is
                        // taken.
                        if (last - j < _SmoothingFactor * interpolationFactor ||
                            j > values.Count() / 2)
                        {
                            min = diff;
                            last = j;
                        }
                    }
                }
                // The sample position is divided by the factor to return to the 0 to 1024 grid.
                // For a linear curve, index 512 finds a position near 512.
                curveResultPoits[i] = new Point(i, (double)last / interpolationFactor);
                // Scaled to raw units. For example, position 512 gives 32767.5, which rounds to
                // 32768.
                converted[i] = (int)Math.Round((double)last / interpolationFactor * _MaxValue / (_SizeOutput - 1));
            }

            // set output values above 50% power from the middle up to the top
            for (int i = _SizeOutput / 2 + 1; i < _SizeOutput; i++)
            {
                check = i * _MaxValue / (_SizeOutput - 1);
                min = double.MaxValue;
                last = 0;

                for (int j = 0; j < values.Count(); j++)
                {
                    diff = Math.Abs(values[j] - check);
                    if (diff < min)
                    {
                        if (_SmoothingFactor * interpolationFactor > j - last ||
                            j < values.Count() / 2)
                        {
                            min = diff;
                            last = j;
                        }
                    }
                }
                curveResultPoits[i] = new Point(i, (double)last / interpolationFactor);
                converted[i] = (int)Math.Round((double)last / interpolationFactor * _MaxValue / (_SizeOutput - 1));
            }
            return converted;
        }


        private void gdMesurements_CurrentCellChanged(object sender, EventArgs e)
        {
            //any value modified sets the whole calibration curve to dirty
            foreach (Measurement m in Measurements)
            {
                if (m.isEdited == true)
                {
                    IsDirty = true;
                    break;
                }
            }

            //recalculate the values on changing a entry
            calculateCurve();
            // The grid is redrawn because GetLinesY may need more lines for the new values.
            DrawLabelsGrid();
        }

        //Recalculate the position of the labels
        private void vbGraph_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only the X labels depend on the viewbox width, so only they are redrawn.
            DrawLabelsX(_SizeInput, sender);
        }

        /// <summary>
        /// Returns the prime factors of n with repetition, in ascending order, by trial division.
        /// For example, 12 gives 2, 2, 3. For n of 1 or less it returns an empty list.
        /// </summary>
        private static List<int> GetPrimes(decimal n)
        {
            var list = new List<int>();
            while (n > decimal.One)
            {
                int i = 1;
                while (true)
                {
                    // Decimal division keeps the test exact. n/i equals its rounded value only
                    // when i divides n.
                    if (IsPrime(i) && n / i == Math.Round(n / i))
                    {
                        n /= i;
                        list.Add(i);
                        break;
                    }
                    i++;
                }
            }
            return list;
        }

        private static Boolean IsPrime(int n)
        {
            if (n <= 1)
                return false;

            // Divisors up to the square root are enough. For example, 49 is rejected at 7.
            for (int i = 2; i <= Math.Sqrt(n); i++)
            {
                if (n % i == 0)
                    return false;
            }
            return true;
        }

        private int reduceSize(int number)
        {
            int lineCount;
            // Counts are picked from the factors of number+1 in the order 11, 7, 5, 3, 2. For
            // example, 20 gives 21 = 3*7, so 7.
            var primes = GetPrimes(number + 1);
            //the devisors are calculated
            if (primes.Contains(11))
            {
                lineCount = 11;
            }
            else if (primes.Contains(7))
            {
                lineCount = 7;
            }
            else if (primes.Contains(5))
            {
                lineCount = 5;
            }
            else if (primes.Contains(3))
            {
                // A 3 gives 3, or 5 if 2 is also a factor. For example, 17 gives 18 = 2*3*3, so 5.
                lineCount = 3 + (primes.Contains(2) ? 2 : 0);
            }
            else if (primes.Contains(2))
            {
                // Only powers of 2: 2, 4 or 8, capped at three factors of 2. For example, 15 gives
                // 16 = 2^4, so 8.
                lineCount = (int)Math.Pow(2, Math.Min(primes.FindAll(item => item == 2).Count, 3));
            }
            else
            {
                // Reached when number+1 is prime. For example, 12 gives 13, so 5.
                lineCount = 5;
            }
            return lineCount;
        }

        private int SmoothingFactor
        {
            get { return _SmoothingFactor; }
            set
            {
                _SmoothingFactor = value;
                // The slider runs inverted, so a higher slider value means a smaller factor. The
                // default of 55 puts it at 55.
                slSmoothing.Value = 110 - _SmoothingFactor;
            }
        }
        private double MaxPower
        {
            get { return _MaxPower; }
            // Setting either property writes the value back into its text box, so btUpdate_Click
            // compares against what is shown.
            set { _MaxPower = value; tbPower.Text = _MaxPower.ToString(); }
        }
        private int SizeInput
        {
            get { return _SizeInput; }
            set { _SizeInput = value; tbSize.Text = _SizeInput.ToString(); }
        }
        /// <summary>
        /// A field initializer, so it runs before the constructor body. This gives _SizeInput a
        /// value from the settings before any setter is called.
        /// </summary>
        private int _SizeInput = Settings.Default.Size;
        private double _MaxPower = 100.0;
        private int _SmoothingFactor = 55; // The value used in version < 1.7

        private void slSmoothing_ValueChanged(Object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Takes the inverted slider value, the same mapping as the SmoothingFactor setter.
            _SmoothingFactor = 110 - (int)slSmoothing.Value;
            if (Measurements.FirstOrDefault() != null)
            {
                // Flags one row so that calculateCurve recomputes instead of returning early.
                Measurements.First().isEdited = true;
            }
            calculateCurve();
        }

        private void AddPointBefore_Executed(Object sender, RoutedEventArgs e) { AddPoint(gdMesurements.SelectedIndex); }
        private void AddPointAfter_Executed(Object sender, RoutedEventArgs e) { AddPoint(gdMesurements.SelectedIndex + 1); }
        private void AddPoint(int index)
        {
            // Clamped so that an index of -1 (no selection) inserts at the top. A point at 0 before
            // a first target of 0, or a copy of the last point, would repeat a target, so with two
            // rows or more such a point goes between the two rows at that end.
            index = Math.Max(0, Math.Min(Measurements.Count, index));
            // Which of the three inserts runs depends on the index after this adjustment.
            if (Measurements.Count > 1 && index == 0 && Measurements[0].Target == 0)
            {
                index = 1;
            }
            else if (Measurements.Count > 1 && index == Measurements.Count)
            {
                index--;
            }
            if (index == 0)
            {
                Measurements.Insert(index, new Measurement(0, 0));
            }
            else if (index == Measurements.Count)
            {
                Measurements.Add(new Measurement(Measurements.Last()));
            }
            else
            {
                // The new row is the average of its two neighbours. For example, targets 20 and 30
                // with values 18 and 31 give (25, 24.5).
                Measurements.Insert(index, new Measurement(
                    (Measurements[index].Target + Measurements[index - 1].Target) / 2,
                    (Measurements[index].Actual + Measurements[index - 1].Actual) / 2));
            }
            gdMesurements.SelectedIndex = index;
            // Raised by one so that _SizeInput matches the new row count.
            SizeInput++;
            calculateCurve();
        }

        private void DeletePoint_Executed(Object sender, RoutedEventArgs e)
        {
            // With no row selected, SelectedIndex is -1 and RemoveAt throws an
            // ArgumentOutOfRangeException.
            Measurements.RemoveAt(gdMesurements.SelectedIndex);
            // Lowered by one so that _SizeInput matches the row count.
            SizeInput--;
            Measurements[0].isEdited = true; // set the curve as changed to trigger the recalculation
            calculateCurve();
        }
    }

}
