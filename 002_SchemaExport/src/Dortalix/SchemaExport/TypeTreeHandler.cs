/*
 * Declares the callbacks that mark the start and end of the whole tree, of each group and of each
 * item. TypeTreeParser implements them by forwarding to a schema builder.
 */
namespace Dortalix.SchemaExport
{
	public abstract class TypeTreeHandler
	{
		public abstract void EndGroup(Group group);

		public abstract void EndItem(Item item);

		public abstract void EndTypeTree();

		/// <summary>
		/// A group's children are reported between its StartGroup and EndGroup calls.
		/// </summary>
		public abstract void StartGroup(Group group);

		public abstract void StartItem(Item item);

		public abstract void StartTypeTree();
	}
}
