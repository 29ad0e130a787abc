namespace IxnoRia.Tests { [Xunit.CollectionDefinition("HID bus", DisableParallelization = true)] public sealed class HidBusCollection { } }
