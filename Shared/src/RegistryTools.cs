/*
 * Calls advapi32 through P/Invoke to give a named object, a registry key being the only declared
 * type, to the Administrators group with full control. GrantAdministratorsAccess first enables the
 * take-ownership privilege on the process token, then writes the owner. It then reads the existing
 * DACL, merges one grant entry into it and writes the result back. Native failures surface as
 * Win32Exception, either from the returned status through CheckResult or from the last Win32
 * error. Native memory and handles are released in finally blocks.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Shared
{
    public static class RegistryTools
    {
        /// <summary>
        /// This string is converted to binary form in GrantAdministratorsAccess before it reaches
        /// native code.
        /// </summary>
        private const string ADMINISTRATORS_SID = "S-1-5-32-544";
        private const string SE_TAKE_OWNERSHIP_NAME = "SeTakeOwnershipPrivilege";

        /// <summary>
        /// These constants copy Win32 values that the native functions interpret, so changing one
        /// changes what a call does, not just a label.
        /// </summary>
        private const uint ERROR_SUCCESS = 0;
        private const uint OWNER_SECURITY_INFORMATION = 0x00000001;
        private const uint DACL_SECURITY_INFORMATION = 0x00000004;
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        private const uint TOKEN_QUERY = 0x0008;
        private const uint SE_PRIVILEGE_ENABLED = 0x00000002;
        private const uint GENERIC_ALL = 0x10000000;
        /// <summary>
        /// GRANT_ACCESS merges the new entry with those already in the ACL instead of replacing
        /// them. The value 3 combines the container and object inherit flags, so subkeys inherit
        /// the grant.
        /// </summary>
        private const int GRANT_ACCESS = 1;
        private const uint SUB_CONTAINERS_AND_OBJECTS_INHERIT = 3;
        private const int TRUSTEE_IS_SID = 0;
        private const int TRUSTEE_IS_GROUP = 2;

        /// <summary>
        /// Only the registry key type is declared, so callers cannot pass another object type
        /// without casting.
        /// </summary>
        public enum SE_OBJECT_TYPE
        {
            SE_REGISTRY_KEY = 4,
        }

        /// <summary>
        /// Field order and types must match the native layouts exactly, because these structs are
        /// marshalled by reference or embedded in other native structs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_PRIVILEGES
        {
            /// <summary>
            /// The struct holds one privilege inline, which is enough only because PrivilegeCount
            /// is set to 1 where it is used.
            /// </summary>
            public uint PrivilegeCount;
            public LUID Luid;
            public uint Attributes;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct TRUSTEE
        {
            public IntPtr pMultipleTrustee;
            public int MultipleTrusteeOperation;
            public int TrusteeForm;
            public int TrusteeType;
            /// <summary>
            /// When TrusteeForm is TRUSTEE_IS_SID, this field carries the address of a binary SID
            /// rather than a string. The SID buffer therefore has to stay pinned while native code
            /// uses it.
            /// </summary>
            public IntPtr ptstrName;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct EXPLICIT_ACCESS
        {
            public uint grfAccessPermissions;
            public int grfAccessMode;
            public uint grfInheritance;
            public TRUSTEE Trustee;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out LUID luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState,
                                                         uint bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetNamedSecurityInfo(string objectName, SE_OBJECT_TYPE objectType, uint securityInfo, IntPtr owner,
                                                        IntPtr group, out IntPtr dacl, IntPtr sacl, out IntPtr securityDescriptor);

        /// <summary>
        /// The owner is passed as a byte array, which is marshalled as a pointer to the binary SID.
        /// Passing null, as the DACL call does, supplies no owner.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern uint SetNamedSecurityInfo(string objectName, SE_OBJECT_TYPE objectType, uint securityInfo, byte[] owner,
                                                        IntPtr group, IntPtr dacl, IntPtr sacl);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern uint SetEntriesInAcl(int countOfExplicitEntries, ref EXPLICIT_ACCESS explicitEntries, IntPtr oldAcl, out IntPtr newAcl);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr memory);

        /// <summary>
        /// Makes BUILTIN\Administrators the owner of the object, such as MACHINE\Software\..., and
        /// grants them full control beside the entries the object already has. Errors go to the
        /// caller as Win32Exception.
        /// </summary>
        public static void GrantAdministratorsAccess(string objectName, SE_OBJECT_TYPE objectType)
        {
            Logger.WriteLogRecord("Granting Administrators access to: {0}", objectName);
            // Enabling the privilege must come before the owner change, because setting an owner
            // on a key the caller cannot otherwise take over relies on it.
            EnableTakeOwnershipPrivilege();

            var administrators = new SecurityIdentifier(ADMINISTRATORS_SID);
            var sid = new byte[administrators.BinaryLength];
            administrators.GetBinaryForm(sid, 0);

            // Passing OWNER_SECURITY_INFORMATION alone means only the owner is written and the
            // other pointers are ignored.
            CheckResult(SetNamedSecurityInfo(objectName, objectType, OWNER_SECURITY_INFORMATION, sid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
            Logger.WriteLogRecord("Owner changed to Administrators");

            IntPtr oldDacl;
            IntPtr securityDescriptor;
            // The DACL is read after the owner change, so Administrators already own the key.
            // oldDacl points inside securityDescriptor, so only securityDescriptor is freed
            // afterwards.
            CheckResult(GetNamedSecurityInfo(objectName, objectType, DACL_SECURITY_INFORMATION, IntPtr.Zero, IntPtr.Zero, out oldDacl, IntPtr.Zero, out securityDescriptor));
            var newDacl = IntPtr.Zero;
            // Pinning stops the garbage collector from moving sid while the TRUSTEE inside access
            // holds its raw address.
            var sidHandle = GCHandle.Alloc(sid, GCHandleType.Pinned);
            try
            {
                var access = new EXPLICIT_ACCESS
                             {
                                 grfAccessPermissions = GENERIC_ALL,
                                 grfAccessMode = GRANT_ACCESS,
                                 grfInheritance = SUB_CONTAINERS_AND_OBJECTS_INHERIT,
                                 Trustee = new TRUSTEE {TrusteeForm = TRUSTEE_IS_SID, TrusteeType = TRUSTEE_IS_GROUP, ptstrName = sidHandle.AddrOfPinnedObject()}
                             };
                // This builds a new ACL from the old one plus the single entry, and the entries
                // for other trustees stay in place.
                CheckResult(SetEntriesInAcl(1, ref access, oldDacl, out newDacl));
                CheckResult(SetNamedSecurityInfo(objectName, objectType, DACL_SECURITY_INFORMATION, null, IntPtr.Zero, newDacl, IntPtr.Zero));
                Logger.WriteLogRecord("Full control granted to Administrators");
            }
            finally
            {
                sidHandle.Free();
                // LocalFree ignores a zero pointer, so this line does nothing when SetEntriesInAcl
                // threw before allocating newDacl.
                LocalFree(newDacl);
                LocalFree(securityDescriptor);
            }
        }

        /// <summary>
        /// Looks up the local LUID of SeTakeOwnershipPrivilege by name and enables it on the
        /// current process token. The change applies to the whole process, not only to the caller.
        /// </summary>
        private static void EnableTakeOwnershipPrivilege()
        {
            IntPtr token;
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                var privileges = new TOKEN_PRIVILEGES {PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED};
                // Because of short-circuiting, AdjustTokenPrivileges is skipped when the lookup
                // fails, and the thrown error is then the lookup's own. A length of 0 and null
                // pointers mean the previous state is not returned.
                if (!LookupPrivilegeValue(null, SE_TAKE_OWNERSHIP_NAME, out privileges.Luid) ||
                    !AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                // The token handle is closed on both the success and the throw paths, and the
                // enabled privilege stays on the token.
                CloseHandle(token);
            }
        }

        /// <summary>
        /// This is used for the imports that return their error code directly instead of setting
        /// the last error, which is why those imports lack SetLastError.
        /// </summary>
        private static void CheckResult(uint result)
        {
            if (result != ERROR_SUCCESS)
            {
                throw new Win32Exception((int)result);
            }
        }
    }
}
