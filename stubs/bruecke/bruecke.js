const VERSION = '0';
