/*
 * Defines the data objects used for driver handling: INF files, assigned drivers, search results,
 * makes and models, OS and architecture records, and devices. It also holds a property-based
 * comparer for sorting lists of them. Most types are plain property holders. Architecture
 * normalizes names on write and turns them back into display names on read. Device routes its OS
 * and architecture display names through private OS and Architecture instances it creates itself.
 * SortComparer orders two objects by one property's value, in either direction.
 */
using System;
using System.Data;
using CyviVia.ManagementSuite.Data;
using System.Data.SqlClient;
using CyviVia.ManagementSuite.Database;
using System.Collections;
using System.Security.Cryptography;
using CyviVia.ManagementSuite.Diagnostics;

using System.Collections.Generic;

namespace CyviVia.Provisioning.Business
{
    public class Inf
    {
        #region Constructors

        public Inf()
	    {
	    }

        #endregion

        #region Properties

        public int InfIdn { get; set; }

        public string FilePath { get; set; }
        public string FileName { get; set; }

        #endregion

    }

    public class AssignedDriver
    {
        #region Constructors

        public AssignedDriver()
	    {
	    }

        #endregion

        #region Properties

        public string Name { get; set; }

        public string DeviceID { get; set; }

        public string InfFile { get; set; }

        public string PackageName { get; set; }

        public string InfFilePath { get; set; }

        #endregion

    }

    // This class returns results from a driver search (SearchDevices) or a
    // potential assigned driver search (GetCompatibleDriverInstaller).
    // The results are also used to give data to the upkg.exe utility.
    public class SearchResult
    {
        #region Constructors

        public SearchResult()
        {
        }

        #endregion

        #region Properties

        public string InfFile { get; set; }

        public int InfFile_idn { get; set; }

        public string FriendlyName { get; set; }

        public string Version { get; set; }

        public string DeviceID { get; set; }

        public string Manufacturer { get; set; }

        // If the search is performed between PrebootOS_Packages, Path will be
        // a returned value that contains the relative path for the new
        // PrebootOS_Packages.
        public string Path { get; set; }

        #endregion
    }

    public class MakeModel
    {
        #region Constructors

        public MakeModel()
        {
        }

        #endregion

        #region Properties

        public Make Make { get; set; }

        public string Model { get; set; }

        public string OS { get; set; }

        public string Architecture { get; set; }

        public int MakeModel_idn { get; set; }

        #endregion
    }

    public class Make
    {
        #region Constructors

        public Make()
        {
        }

        #endregion

        #region Properties

        public string Name { get; set; }

        #endregion
    }

    public class Model
    {
        #region Constructors

        public Model()
        {
        }

        #endregion

        #region Properties
        
        public string Name { get; set; }

        #endregion
    }

    public class MakeModelInfo
    {
        #region Constructors

        public MakeModelInfo()
        {
        }

        #endregion

        #region Properties

        public string MakeName { get; set; }

        public string ModelName { get; set; }

        public int OS_idn { get; set; }

        public int MakeModel_idn { get; set; }

        public int Arch_idn { get; set; }

        #endregion
    }

    /// <summary>
    /// One device's driver choice. Apart from Assigned_idn, the int properties start at 0 and the
    /// strings at null.
    /// </summary>
    public class MakeModelAssignment
    {
        #region Constructors

        public MakeModelAssignment()
        {
            Assigned_idn = -1; // We want it to default to show that we are not overriding the Assigned_Driver value.
        }

        #endregion

        #region Properties

        public string PotentialAssigned_Driver { get; set; }

        public string DeviceName { get; set; }

        public string DeviceID { get; set; }

        /// <summary>
        /// This value gets set when the user clicks on a value from the assigned driver combo box in the UI.
        /// </summary>
        public string Assigned_Driver { get; set; }

        /// <summary>
        /// This is an override variable that gets set from the UI when the user clicks on a value from the assigned driver combo box.
        /// </summary>
        public int Assigned_idn { get; set; }

        public int Package_idn { get; set; }

        public int InfFiles_idn { get; set; }

        public int PotentialInfFiles_idn { get; set; }

        public string ClassGuid { get; set; }

        #endregion
    }

    public class OS
    {
        #region Properties

        public int OS_idn { get; set; }

        public int ClientOrServer { get; set; }

        public int MajorVersion { get; set; }

        public int MinorVersion { get; set; }

        public string OSFriendlyName { get; set; }

        public string OSName { get; set; }

        #endregion
    }

    /// <summary>
    /// Stores a canonical architecture name and derives the display name from it. For the mapped
    /// values, Arch and FriendlyArchitecture are inverses.
    /// </summary>
    public class Architecture
    {
        private string _Arch;

        public int Arch_idn { get; set; }

        /// <summary>
        /// Maps "x64" to "AMD64" and the localized Both label to "Both". The comparisons are exact
        /// and case-sensitive, so "X64" or any other text is kept unchanged.
        /// </summary>
        public string Arch
        {
            get
            {
                return _Arch;
            }
            set
            {
                if (value == "x64")
                {
                    _Arch = "AMD64";
                }
                else if (value == L10n.GetString("Hii.Architecture.Both"))
                {
                    _Arch = "Both";
                }
                else
                {
                    _Arch = value;
                }
            }
        }

        /// <summary>
        /// Reverse mapping: "AMD64" reads as "x64", "Both" as the localized label, and anything
        /// else unchanged. Setting Arch to "x64" therefore reads back "x64" here.
        /// </summary>
        public string FriendlyArchitecture
        {
            get
            {
                if (Arch == "AMD64")
                {
                    return "x64";
                }
                else if (Arch == "Both")
                {
                    return L10n.GetString("Hii.Architecture.Both");
                }
                else
                {
                    return Arch;
                }
            }
        }
    }

    /// <summary>
    /// Device record whose OS and architecture display names live in inner objects created by the
    /// constructor, so those accessors always have an object to use.
    /// </summary>
    public class Device
    {
        private Architecture _arch;
        private OS _os;

        public Device()
        {
            _arch = new Architecture();
            _os = new OS();
        }
  
        public int Device_idn { get; set; }

        public string DeviceID { get; set; }

        /// <summary>
        /// Stored on Device itself, separate from the inner OS object's OS_idn.
        /// </summary>
        public int OS_idn { get; set; }

        /// <summary>
        /// Reads and writes only the inner OS object's friendly name.
        /// </summary>
        public string OSFriendlyName
        {
            get
            {
                return _os.OSFriendlyName;
            }
            set
            {
                _os.OSFriendlyName = value;
            }
        }

        public int Arch_idn { get; set; }

        /// <summary>
        /// Writes go through Architecture.Arch normalization and reads through
        /// FriendlyArchitecture. Writing "x64" stores "AMD64" internally and reads back "x64".
        /// </summary>
        public string ArchFriendlyName
        {
            get
            {
                return _arch.FriendlyArchitecture;
            }
            set
            {
                _arch.Arch = value;
            }
        }

        public int Disabled { get; set; }

        public int StoredDisabled { get; set; }

        public string Score { get; set; }

        public string Manufacturer { get; set; }

        public int InfFiles_idn { get; set; }

    }


    //sorting guts
    internal class SortComparer<T> : System.Collections.Generic.IComparer<T>
    {
        private System.ComponentModel.PropertyDescriptor m_PropDesc;
        private System.ComponentModel.ListSortDirection m_Direction;

        /// <summary>
        /// Orders items by the value of one property, read through the PropertyDescriptor, with the
        /// direction fixed at construction.
        /// </summary>
        public SortComparer(System.ComponentModel.PropertyDescriptor propDesc, System.ComponentModel.ListSortDirection direction) {
            m_PropDesc = propDesc;
            m_Direction = direction;
        }

        #region "IComparer<T> Members"

        /// <summary>
        /// Reads the property from both items on every comparison and hands the values to
        /// CompareValues.
        /// </summary>
        int System.Collections.Generic.IComparer<T>.Compare(T x, T y) {
            object xValue = m_PropDesc.GetValue(x);
            object yValue = m_PropDesc.GetValue(y);
            return CompareValues(xValue, yValue, m_Direction);
        }

        #endregion

        /// <summary>
        /// Uses x's IComparable if it has one, otherwise y's with the sign flipped. Failing both,
        /// null sorts before non-null, and values that differ are compared by their ToString text.
        /// Equal values and two nulls give 0. Example: x null, y "b": "b".CompareTo(null) is
        /// positive, flipped to -1, so null sorts first when ascending.
        /// </summary>
        private int CompareValues(object xValue, object yValue, System.ComponentModel.ListSortDirection direction) {

            int retValue = 0;

            if (xValue is IComparable) {//can ask the x value)
                retValue = ((IComparable)xValue).CompareTo(yValue);
            }
            else if (yValue is IComparable) {//can ask the y value)
                retValue = ((IComparable)yValue).CompareTo(xValue) * -1;
            }
                //not comparable, compare ToString
            else if (xValue == null && yValue != null) {
                retValue = -1;
            }
            else if (xValue != null && yValue == null) {
                retValue = 1;
            }
            else if (xValue == null && yValue == null) {
                retValue = 0;
            }
            else if (!xValue.Equals(yValue)) {
                retValue = xValue.ToString().CompareTo(yValue.ToString());
            }

            // Descending only negates the ascending result, so nulls then sort last.
            if (direction == System.ComponentModel.ListSortDirection.Ascending) {
                return retValue;
            }
            else {
                return retValue * -1;
            }
        }


    }

}
