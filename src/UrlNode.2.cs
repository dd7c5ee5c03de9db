/*
 * Represents a link entry in the tree. It derives from AssetNode directly rather than FolderNode
 * and sets its type to Url in both constructors. It supplies a Url icon and keyword, and passes
 * sync calls to the base copy routines.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WinLibrarian {
    class UrlNode : AssetNode {

        public UrlNode() {
            Type = AssetType.Url;
        }

        public UrlNode( string name, AssetNode parent, int depth )
            : base( name, parent, depth ) {
                Type = AssetType.Url;
        }

        public override string Tooltip {
            get {
                // Url nodes don't have a tooltip.
                return null;
            }
        }

        public override Glob.FolderIcons GetIconType() {
            return Glob.FolderIcons.Url;
        }

        public override Glob.FolderIcons GetLockedIconType() {
            // The locked state reuses the Url icon.
            return GetIconType();
        }

        public override string GetClassKeyword() {
            return "Url";
        }

        public override void UpdateMetadataFromSysex() {
            CopyToMetadataFromSysex();
        }

        public override void UpdateSysexFromMetadata() {
            CopyToSysexFromMetadata();
        }
    }
}
