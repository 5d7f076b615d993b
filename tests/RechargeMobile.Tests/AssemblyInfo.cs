// The stores share one data folder and the stand-ins one set of ports: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
