namespace R2API { }
