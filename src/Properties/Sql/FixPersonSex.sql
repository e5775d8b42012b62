UPDATE Person SET Sex = 0 WHERE Sex < 0 OR Sex > 2;
