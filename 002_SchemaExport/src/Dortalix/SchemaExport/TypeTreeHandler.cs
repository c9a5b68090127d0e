/*
 * Declares the callbacks that mark the start and end of the whole tree, of each group and of each
 * item. TypeTreeParser implements them by forwarding to a schema builder.
 */
namespace Dortalix.SchemaExport
{
	public abstract class TypeTreeHandler
	{
		public abstract void EndGroup(Group __unnamed000);

		public abstract void EndItem(Item __unnamed000);

		public abstract void EndTypeTree();

		/// <summary>
		/// A group's children are reported between its StartGroup and EndGroup calls.
		/// </summary>
		public abstract void StartGroup(Group __unnamed000);

		public abstract void StartItem(Item __unnamed000);

		public abstract void StartTypeTree();
	}
}
