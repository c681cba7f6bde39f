/*
 * Holds one receiver parsed from a point-of-sale name: the point's id, its name part and its
 * digit-only okpo.
 */
using System;

namespace LiqpayQRCodesPlugin
{
    public class Receiver
    {
        public Guid id { get; set; }
        public String name { get; set; }
        public String okpo { get; set; }

        public Receiver(Guid id, string name, string okpo)
        {
            this.id = id;
            this.name = name;
            this.okpo = okpo;
        }

    }
}
