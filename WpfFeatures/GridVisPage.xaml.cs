/*
 * Shows one AnalyzerResult as a DataGrid with a name column followed by one column per ColumNames
 * entry, and sorts rows by numeric value when a header is clicked. SetData rebuilds the columns
 * and a list of DataRow items, using readRow to turn each matrix row into display strings and
 * matching nullable numbers. The sorting handler reorders that list in place and rebinds it, while
 * rows listed in noSortRows keep their positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace WpfFeatures
{
    /// <summary>
    /// Interaktionslogik für GridVisPage.xaml
    /// </summary>
    public partial class GridVisPage : UserControl
    {
       
        /// <summary>
        /// Each cell yields a display string and a number for sorting. Null gives "" and no number,
        /// double and int give their text and value, and string gives its text and no number. Any
        /// other type leaves both entries null, and the text is formatted through Convert.ToString
        /// in the current culture.
        /// </summary>
        private string[] readRow(int row, object[,] data, out double?[] numericData)
        {
            string[] returnValue = new string[data.GetLength(1)];
            double?[] numVal = new double?[data.GetLength(1)];
            for (int i = 0; i < returnValue.Count(); ++i)
            {
                object current = data[row, i];
                if (current == null)
                {
                    returnValue[i] = "";
                    numVal[i] = null;
                }
                else if (current is double)
                {
                    returnValue[i] = Convert.ToString((double)current);
                    numVal[i] = current as double?;
                }
                else if (current is string)
                {
                    returnValue[i] = (string)current;
                    numVal[i] = null;
                }
                else if (current is int)
                {
                    returnValue[i] = Convert.ToString((int)current);
                    numVal[i] = Convert.ToDouble((int)current);
                }
            }
            numericData = numVal;
            return returnValue;
        }

        public GridVisPage(EVRENO.Contracts.AnalyzerResult data)
            :base()
        {
            this.InitializeComponent();

            if (data != null)
            {
                this.SetData(data);
            }
        }
        /// <summary>
        /// Row item for the grid: Name feeds the first column, and the indexer feeds column i
        /// through the binding path "[i]". _rowData holds the numbers used for sorting, and
        /// noSortingMove pins the row in place.
        /// </summary>
        public class DataRow
        {
            public string _Name;
            public string[] rowData;

            public double?[] _rowData;
            public bool noSortingMove;

            public string Name
            {
                get{ 
                    return _Name; 
                }
            }

            public string this[int id]
            {
                set
                {
                  
                }
                get
                {
                    return rowData[id];
                }
            }
        }
        List<DataRow> gridData{get;set;}

        public void SetData(EVRENO.Contracts.AnalyzerResult data)
        {
            // Detaching the source first means the grid is not bound to the old rows while the
            // columns are being replaced.
            theGrid.ItemsSource = null;

            theGrid.Columns.Clear();
            var col = new DataGridTextColumn();
            col.Header = "Name";
            col.Binding = new Binding("Name");
  
            theGrid.Columns.Add(col);

            for (int i = 0; i < data.ColumNames.Count(); ++i)
            {
                col = new DataGridTextColumn();
                col.Header = data.ColumNames[i];
                col.Binding = new Binding("[" + i + "]");


                theGrid.Columns.Add(col);
            }

            gridData = new List<DataRow>();
            // Builds one row per row name, so data.Data needs at least that many rows, and readRow
            // reads as many cells as the matrix has columns.
            for (int i = 0; i < data.RowNames.Count(); ++i)
            {
                var newRow = new DataRow();

                newRow._Name = data.RowNames[i];
                newRow.rowData = readRow(i, data.Data, out newRow._rowData);

                if (data.noSortRows != null)
                {
                    newRow.noSortingMove = data.noSortRows.Contains(i);
                }
                gridData.Add(newRow);
            }
            
            theGrid.ItemsSource = gridData;

        }

        /// <summary>
        /// Replaces the DataGrid's own sorting (Handled is true) with a descending selection sort
        /// on the clicked column, and a click on the Name column does nothing. Rows without a
        /// number are never picked, so they end up after the numeric rows. Pinned rows are skipped
        /// both as targets and as candidates, so they never move. Example: values 2, empty, 5,
        /// pinned, 3 become 5, 3, 2, pinned, empty.
        /// </summary>
        private void theGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            e.Handled = true;

            // Display index minus one selects the _rowData slot, because the name column comes
            // first.
            int sortCol = e.Column.DisplayIndex;
            if (sortCol < 1)
                return;

            for (int i = 0; i < gridData.Count; ++i)
            {
                if (gridData[i].noSortingMove)
                    continue;
                int biggestIndex = i;
                double? biggest = null;

                for (int j = i; j < gridData.Count; j++)
                {
                    double?  current = gridData[j]._rowData[sortCol-1];
                    if (!gridData[j].noSortingMove && current != null)
                    {
                        if (biggest == null)
                        {
                            biggest = current;
                            biggestIndex = j;
                        }
                        else if(biggest.Value < current.Value)
                        {
                            biggest = current;
                            biggestIndex = j;
                        }
                    }
                }

                if (i != biggestIndex)
                {
                    var temp = gridData[i];
                    var temp2 = gridData[biggestIndex];
                    gridData[i] = temp2;
                    gridData[biggestIndex] = temp;
                }
            }

            // Resetting ItemsSource makes the grid read the reordered List again, since a List
            // raises no change notifications of its own.
            theGrid.ItemsSource = null;
            theGrid.ItemsSource = gridData;
        }
    }
}
