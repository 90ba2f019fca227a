/*
 * Attribute that tags any code element with a single MessageTypes value, exposed read-only through
 * MsgTypeConstant.
 */
using System;
using System.Linq;

using MessagesPCL;

namespace PAClientShared
{
    //_______________________________________________________________
    [AttributeUsage(AttributeTargets.All)]
    public class MsgHandlerForAttribute : Attribute
    {
        public readonly MessageTypes MsgTypeConstant;
        public MsgHandlerForAttribute(MessageTypes msgTypeConstant)
        { MsgTypeConstant = msgTypeConstant; }
    }
}
