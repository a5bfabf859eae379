// Stand-in for the C++ standard library parts the program instantiates: a vector of 28-byte
// frames (first +0, last +4, end +8, allocator +12) and an ordered tree of CString keys (head
// node +4, size +8). A tree node holds left +0, parent +4, right +8, the value +12 (a CString
// and a word), colour +20 and is-nil +21; the head's left and right are the first and last
// nodes, its parent the root. This tree keeps its order but is not rebalanced.
using System;

namespace std
{
    internal struct _Container_base0 { }
    internal struct _Nonscalar_ptr_iterator_tag { }
    internal struct ac { }
    internal struct ik { }
    internal struct ip { }
    internal struct iq { }
    internal struct ir { }
    internal struct it { }
    internal struct iv { }
    internal struct iw { }
    internal struct ix { internal struct _Node { } }
    internal struct iy { }
    internal struct iz { internal struct _Node { } }
    internal struct jb { }
    internal struct jc { }
    internal struct jd { }
    internal struct je { }
    internal struct jt { }
    internal struct jv { }
}

internal static unsafe partial class Module1
{
    internal static void ContainerOrphanAll(std._Container_base0* self)
    {
    }

    internal static CPictureEx.TFrame* UninitializedCopy(CPictureEx.TFrame* _First, CPictureEx.TFrame* _Last, CPictureEx.TFrame* _Dest, std.jv* _Al, int __unnamed004, std._Nonscalar_ptr_iterator_tag __unnamed005)
    {
        var bytes = (nint)_Last - (nint)_First;
        Buffer.MemoryCopy(_First, _Dest, bytes, bytes);
        return (CPictureEx.TFrame*)((nint)_Dest + bytes);
    }

    /// <summary>Erases every node, then frees the head.</summary>
    internal static void TreeDestruct(std.ip* self)
    {
        var head = *(std.iz._Node**)((nint)self + 4);
        if (head != null)
        {
            TreeErase(self, *(std.iz._Node**)((nint)head + 4));
            delete(head);
        }
        *(int*)((nint)self + 4) = 0;
        *(int*)((nint)self + 8) = 0;
    }

    /// <summary>A new red node holding a copy of the value.</summary>
    internal static std.iz._Node* TreeBuyNode(std.it* self, std.je* _Val)
    {
        var head = *(int*)((nint)self + 4);
        var node = (std.iz._Node*)@new(24);
        *(int*)node = head;
        *(int*)((nint)node + 4) = head;
        *(int*)((nint)node + 8) = head;
        StringCopyConstruct((ATL.CStringT*)((nint)node + 12), (ATL.CStringT*)_Val);
        *(int*)((nint)node + 16) = *(int*)((nint)_Val + 4);
        return node;
    }

    /// <summary>Inserts the node by its key; a node whose key is there already is freed.</summary>
    internal static std.jd* TreeInsert(std.ip* self, std.jd* result, std.iz._Node* _Node, bool _Leftish)
    {
        var head = *(std.iz._Node**)((nint)self + 4);
        var parent = head;
        var current = *(std.iz._Node**)((nint)head + 4);
        var order = 0;
        while (*((sbyte*)current + 21) == 0)
        {
            parent = current;
            order = StringCompare((ATL.CStringT*)((nint)_Node + 12), StringGetString((ATL.CSimpleStringT*)((nint)current + 12)));
            if (order == 0)
            {
                StringDestruct((ATL.CStringT*)((nint)_Node + 12));
                delete(_Node);
                *(std.iz._Node**)result = current;
                *(bool*)((nint)result + 4) = false;
                return result;
            }
            current = *(std.iz._Node**)((nint)current + (order < 0 ? 0 : 8));
        }
        *(std.iz._Node**)((nint)_Node + 4) = parent;
        if (parent == head)
        {
            *(std.iz._Node**)((nint)head + 4) = _Node;
            *(std.iz._Node**)head = _Node;
            *(std.iz._Node**)((nint)head + 8) = _Node;
        }
        else
        {
            *(std.iz._Node**)((nint)parent + (order < 0 ? 0 : 8)) = _Node;
            if (order < 0 && parent == *(std.iz._Node**)head)
            {
                *(std.iz._Node**)head = _Node;
            }
            if (order > 0 && parent == *(std.iz._Node**)((nint)head + 8))
            {
                *(std.iz._Node**)((nint)head + 8) = _Node;
            }
        }
        *(int*)((nint)self + 8) += 1;
        *(std.iz._Node**)result = _Node;
        *(bool*)((nint)result + 4) = true;
        return result;
    }
}
