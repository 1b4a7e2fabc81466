-- Address catalogs (namespace tools.direcciones): one table per catalog class, each column
-- named as its property. Run with tools.Sql.ExecuteSQLSentences(<this folder>).
CREATE TABLE IF NOT EXISTS cat_asentamientos (
	asentamiento_type INT NOT NULL AUTO_INCREMENT,
	nombre VARCHAR(100),
	sepomex_id INT,
	PRIMARY KEY (asentamiento_type)
);
CREATE TABLE IF NOT EXISTS cat_cities (
	city_id INT NOT NULL AUTO_INCREMENT,
	municipality_id INT,
	name VARCHAR(100),
	sepomex_id INT,
	PRIMARY KEY (city_id)
);
CREATE TABLE IF NOT EXISTS cat_colonies (
	colony_id INT NOT NULL AUTO_INCREMENT,
	name VARCHAR(100),
	municipality_id INT,
	city_id INT,
	asentamiento_type INT,
	cp INT,
	sepomex_id INT,
	PRIMARY KEY (colony_id)
);
CREATE TABLE IF NOT EXISTS cat_municipalities (
	municipality_id INT NOT NULL AUTO_INCREMENT,
	state_id INT,
	name VARCHAR(100),
	sepomex_id INT,
	PRIMARY KEY (municipality_id)
);
CREATE TABLE IF NOT EXISTS cat_states (
	state_id INT NOT NULL AUTO_INCREMENT,
	country_id INT,
	name VARCHAR(100),
	sepomex_id INT,
	PRIMARY KEY (state_id)
);
