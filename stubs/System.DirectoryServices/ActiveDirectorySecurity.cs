// Stand-in for System.DirectoryServices.ActiveDirectorySecurity, ActiveDirectoryAccessRule,
// ActiveDirectoryRights and ActiveDirectorySecurityInheritance (.NET Framework): an object's security
// descriptor (the binary nTSecurityDescriptor attribute) over the framework's DirectoryObjectSecurity
// (System.Security.AccessControl in mscorlib; Mono's reads, edits and writes the binary form).
// Members: those that the project's sources call (AdPermissionHelper), and the factories the base class requires.
using System;
using System.ComponentModel;
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.DirectoryServices
{
    [Flags]
    public enum ActiveDirectoryRights
    {
        ReadProperty = 0x10,
        // ListChildren | ReadProperty | ListObject | ReadControl
        GenericRead = 0x20094,
        GenericAll = 0xF01FF,
    }

    public enum ActiveDirectorySecurityInheritance
    {
        None = 0,
    }

    public class ActiveDirectorySecurity : DirectoryObjectSecurity
    {
        // isContainer and isDS: directory objects' descriptors (object ACEs allowed)
        internal ActiveDirectorySecurity(byte[] securityDescriptor)
            : base(new CommonSecurityDescriptor(true, true, securityDescriptor, 0))
        {
        }

        public void AddAccessRule(ActiveDirectoryAccessRule rule)
        {
            base.AddAccessRule(rule);
        }

        public override Type AccessRightType
        {
            get { return typeof(ActiveDirectoryRights); }
        }

        public override Type AccessRuleType
        {
            get { return typeof(ActiveDirectoryAccessRule); }
        }

        public override Type AuditRuleType
        {
            get { return typeof(DirectoryAuditRule); }
        }

        public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited,
            InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type)
        {
            return new ActiveDirectoryAccessRule(identityReference, accessMask, type, Guid.Empty, isInherited, inheritanceFlags, propagationFlags, Guid.Empty);
        }

        public override AccessRule AccessRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited,
            InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AccessControlType type, Guid objectGuid, Guid inheritedObjectGuid)
        {
            return new ActiveDirectoryAccessRule(identityReference, accessMask, type, objectGuid, isInherited, inheritanceFlags, propagationFlags, inheritedObjectGuid);
        }

        public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited,
            InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags)
        {
            return new DirectoryAuditRule(identityReference, accessMask, isInherited, inheritanceFlags, propagationFlags, Guid.Empty, Guid.Empty, flags);
        }

        public override AuditRule AuditRuleFactory(IdentityReference identityReference, int accessMask, bool isInherited,
            InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, AuditFlags flags, Guid objectGuid, Guid inheritedObjectGuid)
        {
            return new DirectoryAuditRule(identityReference, accessMask, isInherited, inheritanceFlags, propagationFlags, objectGuid, inheritedObjectGuid, flags);
        }

        // changed since it was read (DirectoryEntry.CommitChanges writes it then)
        internal bool IsModified
        {
            get
            {
                ReadLock();
                try
                {
                    return AccessRulesModified || AuditRulesModified || OwnerModified || GroupModified;
                }
                finally
                {
                    ReadUnlock();
                }
            }
        }

        internal void ClearModified()
        {
            WriteLock();
            try
            {
                AccessRulesModified = false;
                AuditRulesModified = false;
                OwnerModified = false;
                GroupModified = false;
            }
            finally
            {
                WriteUnlock();
            }
        }
    }

    public class ActiveDirectoryAccessRule : ObjectAccessRule
    {
        public ActiveDirectoryAccessRule(IdentityReference identity, ActiveDirectoryRights adRights, AccessControlType type,
            Guid objectType, ActiveDirectorySecurityInheritance inheritanceType)
            : this(identity, (int)adRights, type, objectType, false, InheritanceFlagsOf(inheritanceType), PropagationFlagsOf(inheritanceType), Guid.Empty)
        {
        }

        // from an ACE that the descriptor holds
        internal ActiveDirectoryAccessRule(IdentityReference identity, int accessMask, AccessControlType type, Guid objectType,
            bool isInherited, InheritanceFlags inheritanceFlags, PropagationFlags propagationFlags, Guid inheritedObjectType)
            : base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, objectType, inheritedObjectType, type)
        {
        }

        public ActiveDirectoryRights ActiveDirectoryRights
        {
            get { return (ActiveDirectoryRights)AccessMask; }
        }

        private static InheritanceFlags InheritanceFlagsOf(ActiveDirectorySecurityInheritance inheritanceType)
        {
            if (inheritanceType != ActiveDirectorySecurityInheritance.None)
            {
                throw new InvalidEnumArgumentException(nameof(inheritanceType), (int)inheritanceType, typeof(ActiveDirectorySecurityInheritance));
            }
            return InheritanceFlags.None;
        }

        private static PropagationFlags PropagationFlagsOf(ActiveDirectorySecurityInheritance inheritanceType)
        {
            if (inheritanceType != ActiveDirectorySecurityInheritance.None)
            {
                throw new InvalidEnumArgumentException(nameof(inheritanceType), (int)inheritanceType, typeof(ActiveDirectorySecurityInheritance));
            }
            return PropagationFlags.None;
        }
    }

    // audit ACEs (SACL) as DirectoryObjectSecurity needs a type for them; the project reads none
    internal sealed class DirectoryAuditRule : ObjectAuditRule
    {
        internal DirectoryAuditRule(IdentityReference identity, int accessMask, bool isInherited, InheritanceFlags inheritanceFlags,
            PropagationFlags propagationFlags, Guid objectType, Guid inheritedObjectType, AuditFlags auditFlags)
            : base(identity, accessMask, isInherited, inheritanceFlags, propagationFlags, objectType, inheritedObjectType, auditFlags)
        {
        }
    }
}
