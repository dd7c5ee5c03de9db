/*
 * Wraps one patch's sysex byte array together with the interop device to read and write its
 * fields. On construction it unpacks the device's 32-bit control word into message type, control,
 * bank and program, each taking 7 bits. Name, genre and category pass straight through to the
 * device's extract and insert calls. SetDest, BankNo and ProgNo change only the cached fields, and
 * nothing reaches the bytes until SetControlDataInSysex repacks them.
 */
namespace WinLibrarian
{
    public class CSysExHelper {
        public enum SysexDest {
            Flash = 0,
            Ram,
            Free
        } ;
        
        public enum SysexField
        {
            Cat =0,
            Gen ,
            Name,
        } ;
        
        /// <summary>
        /// Unpacks bits 24–30, 16–22, 8–14 and 0–6; for example, 0x01010305 gives message type 1,
        /// control 1, bank 3 and program 5. Without a device, the fields keep their defaults: type
        /// 1 and the rest 0.
        /// </summary>
        public CSysExHelper (ref byte[] sysex, ref CInteropDevice idev) {
            _IDevice = idev;
            _Sysex = sysex;

            if (_IDevice != null) {
                var packed = idev.ExtractMessageControlFromAsset(sysex);
                _MsgType = (packed & 0x7f000000) >> 24;
                _Control = (packed & 0x007f0000) >> 16 ;
                _Bank    = (packed & 0x00007f00) >> 8  ;
                _Prog    = (packed & 0x0000007f);
            }
        }   // ctor
               
        public bool IsCurrentPatch
        {
            get
            {
                return _MsgType == 0 ;
            }
        }   // IsCurrentPatch
        
        public bool IsProgDump
        {
            get
            {
                return _MsgType == 1 ;
            }
        }   // IsProgDump

        public bool IsMultiProgDump {
            get
            {
                return IsProgDump  && _Control == 1 ;
            }
        }   // IsMultiProgDump
                
                
        public bool IsSingleProgDump {
            get {
                return IsProgDump && _Control == 0 ;
            }
        }   // IsSingleProgDump
        
        /// <summary>
        /// Current-patch messages always count as patch data; a program dump counts only while
        /// control bit 0x2 is clear, so control 1 qualifies and control 2 does not.
        /// </summary>
        public bool IsPatchData {
            get {
                return IsCurrentPatch || (IsProgDump && ((_Control & 0x2) == 0)) ;
            }
        }   // IsPatchData
                
        public int BankNo {
            get {
                return _Bank ;
            }
            
            set {
                _Bank = value ;
            }
        }
        
        public int ProgNo {
            get {
                return _Prog ;
            }
            
            set {
                _Prog = value ;
            }
        }
        
        /// <summary>
        /// Fields are shifted but not masked, so each one must stay within 0..127 to survive a
        /// round trip through the constructor's unpacking.
        /// </summary>
        int PackedControl {
            get {
                return ((_MsgType << 24) |
                        (_Control << 16) |
                        (_Bank << 8) |
                        (_Prog));
            }
        }   // PackedControl
                        
        // Direct extraction/insertion methods
        public object ExtractFieldFromSysex (CSysExHelper.SysexField field) {
            // Returns null when either the sysex or the device is missing, and also for any field
            // value outside the switch.
            if (_Sysex != null && _IDevice != null) {
                switch (field) {
                    case SysexField.Cat :
                        return _IDevice.ExtractCategoryFromAsset (_Sysex);
                    case SysexField.Gen :
                        return  _IDevice.ExtractGenreFromAsset (_Sysex) ;
                    case SysexField.Name :
                        return _IDevice.ExtractNameFromAsset (_Sysex) ;
                }
            }

            return null;
        }   // ExtractFieldFromSysex

        /// <summary>
        /// Casts value to int for Cat and Gen and to string for Name, so a value of the wrong type
        /// throws InvalidCastException.
        /// </summary>
        public void InsertFieldInSysex (object value, CSysExHelper.SysexField field) {
            if (_Sysex == null || _IDevice == null) {
                return;
            }
            
            switch (field) {
                case SysexField.Cat : {
                    _IDevice.InsertCategoryInAsset ((int)value, _Sysex);
                    break; 
                }
                    
                case SysexField.Gen : {
                    _IDevice.InsertGenreInAsset ((int)value, _Sysex) ;
                    break; 
                }
                    
                case SysexField.Name : {
                    _IDevice.InsertNameInAsset ((string)value, _Sysex);
                    break; 
                }
            }
        }   // InsertFieldInSysex
        
        public string Name
        {
            get {
                return ExtractFieldFromSysex (CSysExHelper.SysexField.Name) as string ;
            }
            
            set {
                InsertFieldInSysex (value, CSysExHelper.SysexField.Name);
            }
        }  // Name
        
        public int Category
        {
            get {
                // Unboxing with (int) means a missing sysex or device throws
                // NullReferenceException instead of returning 0; Genre below behaves the same way.
                return (int) ExtractFieldFromSysex (CSysExHelper.SysexField.Cat) ;
            }
            
            set {
                InsertFieldInSysex (value, CSysExHelper.SysexField.Cat);
            }
        }  // Category
        
        public int Genre
        {
            get {
                return (int) ExtractFieldFromSysex (CSysExHelper.SysexField.Gen) ;
            }
            
            set {
                InsertFieldInSysex (value, CSysExHelper.SysexField.Gen);
            }
        }  // Genre
        
        public byte[] Sysex
        {
            get
            {
                return _Sysex ;
            }
        }   // Sysex
        
        /// <summary>
        /// Flash selects message type 1 and sets control bit 0, Ram selects type 0 and clears that
        /// bit, and any other destination selects type 1 with control 0. Other control bits are
        /// kept for Flash and Ram.
        /// </summary>
        public void SetDest (CSysExHelper.SysexDest dest)
        {
            switch (dest) {
                           
                case SysexDest.Flash : {
                    _MsgType = 1 ; // PDU flash dump
                    _Control |= 0x01 ; // First/Last flag
                    break ;
                }   // Dump
                    
                case SysexDest.Ram : {
                    _MsgType = 0 ; // RAM
                    _Control &= ~0x01 ; // First/Last flag
                    break ;
                }   // Ram
                    
                default : {
                    _MsgType = 1 ; // PDU flash dump
                    _Control = 0 ; // zero
                    break ;
                }   // Free
            }
        }   // SetDest
        
       
        /// <summary>
        /// Does nothing without a device; otherwise it writes the repacked type, control, bank and
        /// program into the sysex.
        /// </summary>
        public void SetControlDataInSysex () {
            if (_IDevice != null) {
                _IDevice.InsertMessageControlInAsset (PackedControl, _Sysex);
            }
        } // SetControlDataInSysex
        
        
       
        int _Control ;
        int _Bank ;
        int _Prog ;
        
        CInteropDevice _IDevice ;
        byte[] _Sysex ;
        int _MsgType = 1;
    } // CSysExHelper
}
