namespace melvimex { }
