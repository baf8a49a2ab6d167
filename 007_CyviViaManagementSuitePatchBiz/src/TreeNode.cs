/*
 * Generic tree node holding a value, a parent link and a linked-list collection of children;
 * AddChild wraps a value, points its parent at this node and returns the new child.
 */
using System.Collections.Generic;

namespace CyviVia.ManagementSuite.PatchBiz
{
	public class TreeNode<T>
	{
		public T Data { get; set; }
		public TreeNode<T> Parent { get; set; }
		public ICollection<TreeNode<T>> Children { get; set; }
		 
		public TreeNode()
		{
			Children = new LinkedList<TreeNode<T>>();
			Parent = null;
		}

		public TreeNode(T data)
		{
			Data = data;
			Children = new LinkedList<TreeNode<T>>();
		}
		
		public TreeNode<T> AddChild(T child)
		{
		     TreeNode<T> treeNode= new TreeNode<T>(child) { Parent = this };
		     Children.Add(treeNode);
		     return treeNode;
		}
	}
}
