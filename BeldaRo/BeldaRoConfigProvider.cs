/*
 * Gives typed access to two persisted settings through the inherited GetProp, GetProps and
 * SetProp: NewestMessageId, a single string, and LatestDownloadedMessageIds, a list of ids. Each
 * has an _IsSet check, and each getter throws InvalidOperationException when its check fails, so
 * callers test first.
 */
using Container;
using System;
using System.Collections.Generic;

namespace BeldaRo {
    class BeldaRoConfigProvider : ConfigProvider {
        #region Singleton implementation
        /// <summary>
        /// Uses double-checked locking on the inherited instance and syncRoot: the unlocked check
        /// skips the lock once the object exists, and the locked check stops two threads from both
        /// constructing it.
        /// </summary>
        public new static BeldaRoConfigProvider Instance {
            get {
                if (instance == null) {
                    lock (syncRoot) {
                        if (instance == null) {
                            instance = new BeldaRoConfigProvider();
                        }
                    }
                }

                return (BeldaRoConfigProvider)instance;
            }
        }
        #endregion Singleton implementation

        public bool NewestMessageId_IsSet() {
            return !String.IsNullOrEmpty(GetProp("NewestMessageId"));
        }

        public string NewestMessageId {
            get {
                if (NewestMessageId_IsSet()) {
                    return GetProp("NewestMessageId");
                }

                throw new System.InvalidOperationException("NewestMessageId is not set.");
            }

            set {
                SetProp("NewestMessageId", value.ToString());
            }
        }

        public bool LatestDownloadedMessageIds_IsSet() {
            // A missing list and an empty list both count as unset.
            return GetProps("LatestDownloadedMessageIds") != null && GetProps("LatestDownloadedMessageIds").Count != 0;
        }

        public List<string> LatestDownloadedMessageIds {
            get {
                if (LatestDownloadedMessageIds_IsSet()) {
                    return GetProps("LatestDownloadedMessageIds");
                }

                throw new System.InvalidOperationException("LatestDownloadedMessageIds is not set.");
            }

            set {
                SetProp("LatestDownloadedMessageIds", "id", value);
            }
        }
    }
}
