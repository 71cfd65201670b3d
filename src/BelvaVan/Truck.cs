/*
 * A SQLite-mapped truck record whose raw fields (schedule, shipping, arrival, loading times,
 * loader and notes) are exposed to Xamarin.Forms bindings through derived properties. Colors,
 * styles and icon names are looked up by key in Application.Current.Resources and are chosen
 * mainly from TruckState and from whether ShipDate or SchedDate is set. Unset dates are held as
 * DateTime.MinValue and an unset arrival time as TimeSpan.Zero, and most of the string properties
 * turn these markers into empty text. The constructor calls Clear, so a new truck starts with Id
 * -1, and its orders are not loaded until it has a non-negative Id.
 */
using System;
using System.Collections.Generic;
using SQLite;
using Xamarin.Forms;
using BelvaVan;

namespace BelvaVan
{
    public class Truck : IHasId
    {
        /// <summary>
        /// SQLite assigns Id on insert; the -1 set by Clear and MakeACopy marks a truck that has
        /// not been stored, and Orders relies on that.
        /// </summary>
        [AutoIncrement, PrimaryKey]
        public int Id { get; set; }

        public string TruckNo { get; set; }
        public string TruckName { get; set; }
        public string Bay { get; set; }
        public DateTime SchedDate { get; set; }
        public DateTime ShipDate { get; set; }

        public TimeSpan ArriveTime { get; set; }
        public DateTime ArriveDate { get; set; }
        public string TruckCo { get; set; }
        public string Instructions { get; set; }
        public string Driver { get; set; }
        public string LoadNotes { get; set; }
        public string ShipNotes { get; set; }
        public string Loader { get; set; }
        public DateTime StartLoadTime { get; set; }
        public DateTime StopLoadTime { get; set; }

        public bool UnsavedChanges { get; set; }
        public bool IsComplete { get; set; }

        public TruckStates TruckState { get; set; }

        /// <summary>
        /// Editing is blocked only when another loader holds the truck or it is complete and
        /// locked; every other state, Unknown included, is editable.
        /// </summary>
        public bool InfoIsEditable
        {
            get
            {
                if (TruckState == TruckStates.LoadingOther || TruckState == TruckStates.CompleteLocked)
                    return false;

                else
                    return true;
            }
        }

        /// <summary>
        /// Checks run in order, so a truck being loaded takes its state color even if shipped, and
        /// a shipped truck is never shown as late. Example: state NotStarted, ShipDate MinValue and
        /// SchedDate yesterday gives lateColor; a truck straight after Clear has SchedDate
        /// MinValue, which is before today, so it also gets lateColor.
        /// </summary>
        public Color BGColor
        {
            get
            {
                if (TruckState == TruckStates.LoadingOther)
                    return (Color)Application.Current.Resources["otherTruckColor"];
                else if (TruckState == TruckStates.LoadingMe || TruckState == TruckStates.CompleteNeedsUpload)
                    return (Color)Application.Current.Resources["myTruckColor"];
                else if (ShipDate > DateTime.MinValue)
                    return (Color)Application.Current.Resources["shippedColor"];
                else if (SchedDate < DateTime.Today)
                    return (Color)Application.Current.Resources["lateColor"];
                else
                    return Color.Default;
            }
        }

        /// <summary>
        /// Follows InfoIsEditable, so the editor background matches whether the info can be
        /// changed.
        /// </summary>
        public Color EditorBGColor
        {
            get
            {
                if (InfoIsEditable)
                    return (Color)Application.Current.Resources["editableColor"];
                else
                    return (Color)Application.Current.Resources["disabledColor"];
            }
        }


        public Style TextStyle
        {
            get
            {
                if (TruckState == TruckStates.LoadingMe)
                    return (Style)Application.Current.Resources["ReqdText"];
                else
                    return (Style)Application.Current.Resources["StdText"];
            }
        }

        /// <summary>
        /// Any ShipDate later than MinValue counts as shipped and draws the row at half opacity.
        /// </summary>
        public double Opacity
        {
            get
            {
                if (ShipDate > DateTime.MinValue)
                    return 0.5;
                else
                    return 1;
            }
        }

        /// <summary>
        /// Filled on the first read of Orders and reused afterwards; Clear leaves it as it is, and
        /// the copy from MakeACopy starts without it.
        /// </summary>
        private List<Order> _orders;
        public List<Order> Orders
        {
            get
            {
                // Gives null rather than an empty list for an unsaved truck, so callers must
                // handle null.
                if (Id < 0)
                    return null;


                if (_orders == null)
                    _orders = Repository.OrderDB.GetOrdersForTruckId(Id);
                return _orders;
            }
        }

        public string BayStr
        {
            get
            {
                return Convert.ToString(Bay);
            }
        }

        public string LoaderNameStr
        {
            get
            {
                // A single space rather than empty text is returned when no loader is set.
                if (String.IsNullOrEmpty(Loader))
                    return " ";

                return "Loader: " + Loader;
            }
        }

        public string SchedDateStr
        {
            get
            {
                // No unset check here, so a MinValue date still formats, as 01/01/01.
                return SchedDate.ToString("MM/dd/yy");
            }
        }

        public string ShipDateStr
        {
            get
            {
                return ShipDate.ToString("MM/dd/yy");
            }
        }

        public string ArriveTimeStr
        {
            get
            {
                // Zero is the unset marker, so an arrival at exactly midnight also shows blank.
                if (ArriveTime == TimeSpan.Zero)
                    return "";
                // Adding the span to DateTime's default value (year 1, midnight) turns, for
                // example, 14:30 into a time of day that ToShortTimeString formats for the current
                // culture, such as "2:30 PM" in en-US.
                DateTime dt = new DateTime();
                dt = dt.Add(ArriveTime);
                return dt.ToShortTimeString();
            }
        }

        public string ArriveDateStr
        {
            get
            {
                if (ArriveDate > DateTime.MinValue)
                    return ArriveDate.ToString("MM/dd/yy");
                else
                    return "";
            }
        }

        /// <summary>
        /// Year-first with zero-padded month and day; an empty string when the date is unset.
        /// </summary>
        public string ArriveDateSql  // used for saving in database
        {
            get
            {
                if (ArriveDate > DateTime.MinValue)
                    return ArriveDate.ToString("yyyy-MM-dd");
                else
                    return "";
            }
        }

        public string StartLoadTimeStr
        {
            get
            {
                // MinValue marks a load that has not started, shown as blank.
                if (StartLoadTime == DateTime.MinValue)
                    return "";
                return StartLoadTime.ToShortTimeString();
            }
        }
        public string StopLoadTimeStr
        {
            get
            {
                // MinValue marks a load that has not stopped, shown as blank.
                if (StopLoadTime == DateTime.MinValue)
                    return "";
                return StopLoadTime.ToShortTimeString();
            }
        }

        public Style TruckTextStyle
        {
            get
            {
                // Compares the loader with the username in CPGlobals.Settings, so only the
                // signed-in user's trucks get the required-text style.
                if (Loader == CPGlobals.Settings.Username)
                    return (Style)Application.Current.Resources["ReqdText"];
                else
                    return (Style)Application.Current.Resources["LabelText"];
            }
        }

        public string TruckStateIconWhite
        {
            get
            {
                // The three loading states share one in-process icon; Unknown and any state not
                // listed fall back to the not-started icon.
                if (TruckState == TruckStates.NotStarted || TruckState == TruckStates.Unknown)
                    return (string)Application.Current.Resources["NotStartedIconWhite"];
                else if (TruckState == TruckStates.LoadingMe || TruckState == TruckStates.LoadingOther || TruckState == TruckStates.LoadingNone)
                    return (string)Application.Current.Resources["InProcessIconWhite"];
                else if (TruckState == TruckStates.CompleteNeedsUpload)
                    return (string)Application.Current.Resources["ReadyToUploadIconWhite"];
                else if (TruckState == TruckStates.CompleteLocked)
                    return (string)Application.Current.Resources["ShippedIconWhite"];
                else
                    return (string)Application.Current.Resources["NotStartedIconWhite"];
            }
        }

        public string TruckStateIconBlue
        {
            get
            {
                // Same state-to-icon mapping as TruckStateIconWhite, using the blue resource keys.
                if (TruckState == TruckStates.NotStarted || TruckState == TruckStates.Unknown)
                    return (string)Application.Current.Resources["NotStartedIconBlue"];

                else if (TruckState == TruckStates.LoadingMe || TruckState == TruckStates.LoadingOther || TruckState == TruckStates.LoadingNone)
                    return (string)Application.Current.Resources["InProcessIconBlue"];
                else if (TruckState == TruckStates.CompleteNeedsUpload)
                    return (string)Application.Current.Resources["ReadyToUploadIconBlue"];
                else if (TruckState == TruckStates.CompleteLocked)
                    return (string)Application.Current.Resources["ShippedIconBlue"];
                else
                    return (string)Application.Current.Resources["NotStartedIconBlue"];
            }
        }

        public Truck()
        {
            // Every field starts at its unset marker, including Id -1, before any caller or SQLite
            // sets values.
            Clear();
        }

        public Truck MakeACopy()
        {
            Truck tCopy = new Truck();
            // Id -1 makes the copy count as unsaved, so its Orders returns null until an Id is
            // assigned.
            tCopy.Id = -1;

            tCopy.TruckNo = this.TruckNo;
            tCopy.TruckName = this.TruckName;
            tCopy.Bay = this.Bay;
            tCopy.SchedDate = this.SchedDate;
            tCopy.ShipDate = this.ShipDate;
            tCopy.ArriveDate = this.ArriveDate;
            tCopy.ArriveTime = this.ArriveTime;
            tCopy.StartLoadTime = this.StartLoadTime;
            tCopy.StopLoadTime = this.StopLoadTime;
            tCopy.TruckCo = this.TruckCo;
            tCopy.Instructions = this.Instructions;
            tCopy.Driver = this.Driver;
            tCopy.Loader = this.Loader;
            tCopy.LoadNotes = this.LoadNotes;
            tCopy.ShipNotes = this.ShipNotes;
            tCopy.TruckState = this.TruckState;
            tCopy.IsComplete = this.IsComplete;
            // UnsavedChanges and TruckState carry over, so the copy keeps the same edit and
            // loading status as the source.
            tCopy.UnsavedChanges = this.UnsavedChanges;

            return tCopy;
        }

        public void Clear()
        {
            // -1 rather than 0 marks the record as not stored, which the Orders check for a
            // negative Id depends on.
            Id = -1;
            TruckNo = "";
            TruckName = "";
            Bay = "";
            SchedDate = DateTime.MinValue;
            ShipDate = DateTime.MinValue;
            StartLoadTime = DateTime.MinValue;
            StopLoadTime = DateTime.MinValue;
            ArriveTime = TimeSpan.Zero;
            ArriveDate = DateTime.MinValue;
            TruckCo = "";
            Instructions = "";
            Driver = "";
            Loader = "";
            LoadNotes = "";
            ShipNotes = "";

            // Unknown shows the not-started icon and still leaves the info editable.
            TruckState = TruckStates.Unknown;
            IsComplete = false;
            UnsavedChanges = false;
        }
    }
}
