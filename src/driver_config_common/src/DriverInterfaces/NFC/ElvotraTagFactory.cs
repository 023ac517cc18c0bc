using driver_config_common.src.DriverInterfaces.NFC.Bootstrappers;

namespace driver_config_common.src.DriverInterfaces.NFC
{
    /// <summary>
    /// Makes an Elvotra tag of a tag in a reader's field, when its memory names a driver.
    /// </summary>
    public class ElvotraTagFactory
    {
        private readonly STBootstrapperFactory bootstrapperFactory;

        public ElvotraTagFactory(STBootstrapperFactory bootstrapperFactory)
        {
            this.bootstrapperFactory = bootstrapperFactory;
        }

        /// <summary>
        /// Null when the tag is no Elvotra tag (its identity cannot be read).
        /// </summary>
        internal IElvotraTag Create(ITagMemory memory)
        {
            NFCIdentity identity = bootstrapperFactory.Create().ReadIdentity(new NFCBuffer(memory.Read()));
            return identity == null ? null : new ElvotraTag(memory, identity);
        }
    }
}
