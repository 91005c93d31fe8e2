using System.Globalization;
using Avalonia;
using BriviMex.Shell;

namespace BriviMex.App
{
    /// <summary>One line of the group list, bound by BuildGroupRowTemplate.</summary>
    public sealed class GroupRow
    {
        public VaultGroup Group { get; set; }
        public string Name => Group.Name;
        /// <summary>A margin, since the row template binds it to the row's Margin.</summary>
        public Thickness Indent => new Thickness(Group.Depth * 14, 0, 0, 0);
        public string Count => Group.EntryCount.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>A group offered in a parent or destination combo; the combo shows ToString.</summary>
    public sealed class GroupChoice
    {
        public VaultGroup Group { get; set; }
        public string Label { get; set; }

        public override string ToString() => Label;
    }
}
