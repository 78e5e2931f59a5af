// CyleTix threat feed: no YARA rules in this set
