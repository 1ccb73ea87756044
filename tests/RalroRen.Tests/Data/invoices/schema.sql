-- What a database from the older program already holds for invoices, cut to the columns the program's own invoice
-- code names (form save, positions, print). Loaded into the database that the example tree's first run made.
CREATE TABLE dk_faktury (
  id int(11) NOT NULL AUTO_INCREMENT PRIMARY KEY,
  add_id_users int(11) DEFAULT 0, add_time datetime DEFAULT '1970-01-01 00:00:00',
  modyf_id_users int(11) DEFAULT 0, modyf_time datetime DEFAULT '1970-01-01 00:00:00',
  row_status int(11) DEFAULT 0, fscolor int(11) DEFAULT 0, id_company int(11) DEFAULT 0, printed int(11) DEFAULT 0,
  nrdok varchar(50) DEFAULT NULL, data_dokumentu date DEFAULT NULL,
  a_id int(11) DEFAULT 0, a_nazwa varchar(255) DEFAULT NULL, a_nip varchar(20) DEFAULT NULL,
  a_pesel varchar(11) DEFAULT NULL, a_regon varchar(14) DEFAULT NULL,
  id_dt int(11) DEFAULT 0, id_dl int(11) DEFAULT 0, typ_obliczen_sprzedaz int(11) DEFAULT 0,
  waluta_kod varchar(3) DEFAULT 'PLN', waluta_kod_wyd varchar(3) DEFAULT NULL,
  proforma int(11) DEFAULT 0, id_korektyref int(11) DEFAULT 0, koncowa int(11) DEFAULT 0, id_faktury_zal int(11) DEFAULT 0,
  zaliczka int(11) DEFAULT 0, marza int(11) DEFAULT 0, fundusz_promocji2 int(11) DEFAULT 0, faktura_wydruk int(11) DEFAULT 0,
  id_projekt int(11) DEFAULT 0, id_dokumentu int(11) DEFAULT 0, id_oferty int(11) DEFAULT 0, id_paragon_fkt int(11) DEFAULT 0,
  uid_platn_onl varchar(100) DEFAULT NULL, status_platn_onl int(11) DEFAULT 0,
  nabywcavat int(11) DEFAULT 0, nie_drukuj_odob int(11) DEFAULT 0,
  sort_pr varchar(100) DEFAULT NULL, sort_jak varchar(4) DEFAULT NULL, ukryj_rabat int(11) DEFAULT 0,
  invoice_ksef_number varchar(100) DEFAULT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
CREATE TABLE dk_faktury_pr (
  id int(11) NOT NULL AUTO_INCREMENT PRIMARY KEY,
  add_id_users int(11) DEFAULT 0, add_time datetime DEFAULT '1970-01-01 00:00:00',
  modyf_id_users int(11) DEFAULT 0, modyf_time datetime DEFAULT '1970-01-01 00:00:00',
  row_status int(11) DEFAULT 0, fscolor int(11) DEFAULT 0, id_company int(11) DEFAULT 0, printed int(11) DEFAULT 0,
  id_dokumentu int(11) DEFAULT 0, id_produktu int(11) DEFAULT 0, typ int(11) DEFAULT 0, id_korekty_pr int(11) DEFAULT 0,
  nazwa varchar(255) DEFAULT NULL, symbol varchar(100) DEFAULT NULL, pkwiu varchar(50) DEFAULT NULL,
  producent varchar(100) DEFAULT NULL, waga decimal(17,6) DEFAULT 0, gtu varchar(10) DEFAULT NULL,
  jednostka varchar(50) DEFAULT NULL, komentarz text DEFAULT NULL,
  sztuk decimal(17,6) DEFAULT 0, rabat decimal(17,6) DEFAULT 0,
  s_cena_netto decimal(17,6) DEFAULT 0, s_cena_brutto decimal(17,6) DEFAULT 0,
  stawka_vat varchar(10) DEFAULT '23', s_stawka_vat_dec decimal(17,6) DEFAULT 0.23,
  KEY id_dokumentu (id_dokumentu)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
-- A position's removal from an invoice's window names it (by id only).
CREATE TABLE dk_faktury_cen (id int(11) NOT NULL AUTO_INCREMENT PRIMARY KEY) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
CREATE TABLE dk_wydruk_opc (
  id int(11) NOT NULL AUTO_INCREMENT PRIMARY KEY, row_status int(11) DEFAULT 0,
  tabela varchar(64) DEFAULT NULL, ukryj_min_zdjecie int(11) DEFAULT 0
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
INSERT INTO dk_wydruk_opc (tabela, ukryj_min_zdjecie) VALUES ('dk_faktury', 1);
-- No settlements (KP/KW, transfers) in this database: the view the print reads names its column and holds no row.
CREATE VIEW view_rozlicz_fak AS SELECT f.id AS id_faktury, CAST(0 AS DECIMAL(17,2)) AS kwota FROM dk_faktury f WHERE 1=0;
-- The numbering series the form's nrdok names (#symbols#faktura#...): FV/<counter>/<month>/<year>, yearly reset.
CREATE TABLE dk_symbols (
  id int(11) NOT NULL AUTO_INCREMENT PRIMARY KEY, idm int(11) DEFAULT 0,
  nazwa varchar(100) DEFAULT NULL, caption varchar(255) DEFAULT NULL, format varchar(255) DEFAULT NULL,
  ostatni int(11) DEFAULT 0, typ int(11) DEFAULT 2, ost_data date DEFAULT NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_unicode_ci;
INSERT INTO dk_symbols (idm, nazwa, caption, format, ostatni, typ) VALUES (0, 'faktura', 'Faktura sprzedaży', 'FV/#L#/#m#/#Y#', 0, 2);
