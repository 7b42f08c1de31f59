/*
 * Carries an event code with its sender, raw payload and source message.
 */
using System;

namespace zalvano
{
    public class EVENT
    {
        public UInt32 type;
        public Object sender;
        public byte[] param;
        public MessageMeta msg;
    };
};
